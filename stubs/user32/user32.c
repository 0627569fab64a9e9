/* Stand-in for Windows' user32.dll, which Mono on Linux lacks: ShowWindow hides nothing and returns 0. */
void *ShowWindow(void *hWnd, int nCmdShow)
{
    return 0;
}
