/* Stands in for Windows' kernel32.dll under Mono on Linux (issue 7, part 3): GetModuleHandle,
 * whose answer only goes back into SetWindowsHookEx. */
void *GetModuleHandle(const void *lpModuleName)
{
    return (void *)1;
}
