using System.ServiceModel;

namespace ZOOMService.Server
{
    //This is the contract, which specifies the operations we support in our implementation of the server
    //In order to be able to expose our contract to the word, we have to decorate our contract (interface) with the corresponding attributes
    // Definition of the [ServiceContract] and [OperationContract] attribute
    [ServiceContract(Namespace = "http://ZOOMService.Server")]
    public interface ISeekAFileServer
    {
        /// <summary>
        /// Each operation is one-way from the caller's view only if marked so; these are
        /// request-reply, so Suspend blocks until the server finishes handling it.
        /// </summary>
        [OperationContract]
        void Suspend();
        [OperationContract]
        void Resume();
        [OperationContract]
        void Add(string folder);
        [OperationContract]
        void Remove(string folder);
        [OperationContract]
        void Reindex(string folder);
        [OperationContract]
        string GetStatus();
        /// <summary>
        /// The old file is identified by an int while the new name is a string.
        /// </summary>
        [OperationContract]
        void Rename(int oldFile, string newFile);
    }
}
