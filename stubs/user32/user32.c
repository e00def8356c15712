/* Stand-in for Windows' user32.dll, with the calls that the service's PPTImager makes. There are
   no Windows windows here, so no window is ever found: each call answers 0. The service's project
   builds it into libuser32.so next to ZoomService.exe, where Mono finds it first. */

int FindWindow(const char *className, const char *windowName)
{
    return 0;
}

int GetForegroundWindow(void)
{
    return 0;
}

int GetWindow(int window, int command)
{
    return 0;
}
