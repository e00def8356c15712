using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

[GeneratedCode("System.ServiceModel", "3.1.0.0")]
[ServiceContract(Namespace = "http://ZOOMIdx.Server", ConfigurationName = "IMonitorFileCB")]
public interface IMonitorFileCB
{
    [OperationContract(Action = "http://ZOOMIdx.Server/IMonitorFileCB/Start", ReplyAction = "http://ZOOMIdx.Server/IMonitorFileCB/StartResponse")]
    void Start();

    [OperationContract(Action = "http://ZOOMIdx.Server/IMonitorFileCB/End", ReplyAction = "http://ZOOMIdx.Server/IMonitorFileCB/EndResponse")]
    void End();
}

[ServiceContract(Namespace = "http://ZOOM.ViewModel", ConfigurationName = "ISeekAFileCB")]
[GeneratedCode("System.ServiceModel", "3.1.0.0")]
public interface ISeekAFileCB
{
    [OperationContract(Action = "http://ZOOM.ViewModel/ISeekAFileCB/AddTVPPTItemViewModel", ReplyAction = "http://ZOOM.ViewModel/ISeekAFileCB/AddTVPPTItemViewModelResponse")]
    void AddTVPPTItemViewModel(string fullname, int id, int countSlides);

    [OperationContract(Action = "http://ZOOM.ViewModel/ISeekAFileCB/DelTVPPTItemViewModel", ReplyAction = "http://ZOOM.ViewModel/ISeekAFileCB/DelTVPPTItemViewModelResponse")]
    void DelTVPPTItemViewModel(string fullname, int id);

    [OperationContract(Action = "http://ZOOM.ViewModel/ISeekAFileCB/RenameTVPPTItemViewModel", ReplyAction = "http://ZOOM.ViewModel/ISeekAFileCB/RenameTVPPTItemViewModelResponse")]
    void RenameTVPPTItemViewModel(string OldName, string NewName);
}

/// <summary>
/// Client of the desktop program's ISeekAFileCB endpoint, as App.config names it.
/// </summary>
[GeneratedCode("System.ServiceModel", "3.1.0.0")]
public class SeekAFileCBClient : ClientBase<ISeekAFileCB>, ISeekAFileCB
{
    public void AddTVPPTItemViewModel(string fullname, int id, int countSlides)
    {
        Channel.AddTVPPTItemViewModel(fullname, id, countSlides);
    }

    public void DelTVPPTItemViewModel(string fullname, int id)
    {
        Channel.DelTVPPTItemViewModel(fullname, id);
    }

    public void RenameTVPPTItemViewModel(string OldName, string NewName)
    {
        Channel.RenameTVPPTItemViewModel(OldName, NewName);
    }
}

/// <summary>
/// Client of the IMonitorFileCB endpoint, as App.config names it.
/// </summary>
[GeneratedCode("System.ServiceModel", "3.1.0.0")]
public class MonitorFileCBClient : ClientBase<IMonitorFileCB>, IMonitorFileCB
{
    public void Start()
    {
        Channel.Start();
    }

    public void End()
    {
        Channel.End();
    }
}
