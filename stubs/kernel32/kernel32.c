/*
 * Stand-in for kernel32's SetErrorMode on Mono/Linux, which has no such entry point: the gateway's
 * Main calls it first. It keeps the error mode and returns the previous one, as Windows does; there
 * are no error dialogs to suppress here. Built with gcc into libkernel32shim.so by 035's project and
 * mapped with a Mono dllmap in Quabelix.Util.dll.config.
 */
static unsigned int error_mode;

unsigned int SetErrorMode(unsigned int mode)
{
    unsigned int previous = error_mode;
    error_mode = mode;
    return previous;
}
