/* Stand-in for the Windows kernel32 calls that NativeImage makes, for Mono on Linux (see README).
 * Built by src/NativeImage.csproj and mapped by NativeImage.dll.config; Windows uses kernel32 itself.
 * Errors are left in errno as the Win32 error codes that Windows would give, which Mono reports
 * through Marshal.GetLastWin32Error. */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <sys/types.h>
#include <sys/uio.h>
#include <unistd.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_PARTIAL_COPY 299

static uintptr_t cookie;

/* A per-process secret, as Windows keeps one, so that encoded pointers are not plain addresses. */
__attribute__((constructor)) static void init_cookie(void)
{
    cookie = ((uintptr_t)&cookie ^ (uintptr_t)getpid() * (uintptr_t)0x9E3779B97F4A7C15ull) | 1;
}

void *EncodePointer(void *ptr) { return (void *)((uintptr_t)ptr ^ cookie); }

void *DecodePointer(void *ptr) { return (void *)((uintptr_t)ptr ^ cookie); }

/* The handle of a process is its id. */
void *OpenProcess(uint32_t desiredAccess, int inheritHandle, uint32_t processId)
{
    (void)desiredAccess;
    (void)inheritHandle;
    if (processId == 0 || (kill((pid_t)processId, 0) != 0 && errno != EPERM))
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    return (void *)(uintptr_t)processId;
}

int ReadProcessMemory(void *process, const void *baseAddress, void *buffer, size_t size, size_t *numberOfBytesRead)
{
    struct iovec local = { buffer, size };
    struct iovec remote = { (void *)baseAddress, size };
    ssize_t read = process_vm_readv((pid_t)(uintptr_t)process, &local, 1, &remote, 1, 0);
    if (numberOfBytesRead)
        *numberOfBytesRead = read < 0 ? 0 : (size_t)read;
    if (read != (ssize_t)size)
    {
        errno = ERROR_PARTIAL_COPY;
        return 0;
    }
    return 1;
}

int CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}
