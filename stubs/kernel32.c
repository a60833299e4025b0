/* Stand-in for the Windows kernel32 calls that Program declares, so that the monitor runs on
 * Linux. Built by stubs/run into stubs/bin/libkernel32.dll.so, which .NET loads for
 * DllImport("kernel32.dll"). Not the real Windows library. */
#include <fcntl.h>
#include <malloc.h>
#include <stdint.h>

#define STD_OUTPUT_HANDLE (-11)
#define STD_ERROR_HANDLE (-12)

/* Standard output or error is POSIX descriptor 1 or 2; 0 ("no handle") when it is closed. */
intptr_t GetStdHandle(int nStdHandle)
{
    int fd = nStdHandle == STD_OUTPUT_HANDLE ? 1 : nStdHandle == STD_ERROR_HANDLE ? 2 : -1;
    if (fd < 0) return -1;
    return fcntl(fd, F_GETFD) == -1 ? 0 : fd;
}

/* A Linux process has no parent console to borrow. */
int AttachConsole(int dwProcessId)
{
    (void)dwProcessId;
    return 0;
}

intptr_t CreateFile(const void *lpFileName, unsigned dwDesiredAccess, unsigned dwShareMode,
                    void *lpSecurityAttributes, unsigned dwCreationDisposition,
                    unsigned dwFlagsAndAttributes, void *hTemplateFile)
{
    return -1; /* INVALID_HANDLE_VALUE */
}

/* Gives the heap's freed memory back to the system. */
int SetProcessWorkingSetSize(void *hProcess, int minSize, int maxSize)
{
    malloc_trim(0);
    return 1;
}
