/* Native crash recorder that DiagnosticsClient.RecordCrashes binds ("__Internal": linked into the
 * app on iOS). On SIGILL, SIGABRT, SIGFPE, SIGBUS or SIGSEGV it writes one v2 record at the start of
 * the capture file, which RecoverIosCrashes reads on the next start, then hands the signal on. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <execinfo.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#ifdef __APPLE__
#include <mach-o/loader.h>
#endif

#define MAX_FRAMES 48
#define FRAME_SIZE 96
#define HEADER_SIZE 40

static const int recorded[] = { SIGILL, SIGABRT, SIGFPE, SIGBUS, SIGSEGV };
#define RECORDED_COUNT (sizeof recorded / sizeof recorded[0])
static struct sigaction earlier[RECORDED_COUNT];
static int capture = -1;
static unsigned char record[HEADER_SIZE + MAX_FRAMES * FRAME_SIZE];

static void put64(unsigned char *at, uint64_t value)
{
    for (int index = 0; index < 8; index++)
        at[index] = (unsigned char)(value >> (8 * index));
}

/* 1 arm64, 2 arm64e, 3 x86_64, as the reader names them. */
static uint64_t architecture(void)
{
#if defined(__arm64e__)
    return 2;
#elif defined(__x86_64__)
    return 3;
#else
    return 1;
#endif
}

/* The image's Mach-O UUID; left as zero bytes where there is none, as on Linux. */
static void debug_id(const void *base, unsigned char *out)
{
#ifdef __APPLE__
    const struct mach_header_64 *header = base;
    const struct load_command *command = (const void *)(header + 1);
    for (uint32_t index = 0; index < header->ncmds; index++)
    {
        if (command->cmd == LC_UUID)
        {
            memcpy(out, ((const struct uuid_command *)command)->uuid, 16);
            return;
        }
        command = (const void *)((const char *)command + command->cmdsize);
    }
#else
    (void)base;
    (void)out;
#endif
}

static void on_signal(int signal, siginfo_t *info, void *context)
{
    void *frames[MAX_FRAMES];
    int count = backtrace(frames, MAX_FRAMES);
    memset(record, 0, sizeof record);
    put64(record, 0x485542535441434BULL);
    put64(record + 8, (uint64_t)signal);
    put64(record + 16, (uint64_t)(int64_t)info->si_code);
    put64(record + 24, (uint64_t)time(NULL));
    put64(record + 32, (uint64_t)count);
    for (int index = 0; index < count; index++)
    {
        unsigned char *frame = record + HEADER_SIZE + index * FRAME_SIZE;
        Dl_info image;
        put64(frame, (uint64_t)(uintptr_t)frames[index]);
        put64(frame + 24, architecture());
        if (dladdr(frames[index], &image) && image.dli_fname)
        {
            const char *slash = strrchr(image.dli_fname, '/');
            strncpy((char *)frame + 32, slash ? slash + 1 : image.dli_fname, 63);
            debug_id(image.dli_fbase, frame + 8);
        }
    }
    (void)pwrite(capture, record, HEADER_SIZE + (size_t)count * FRAME_SIZE, 0);

    for (size_t index = 0; index < RECORDED_COUNT; index++)
    {
        if (recorded[index] != signal)
            continue;
        /* An earlier SA_SIGINFO handler (the .NET runtime's) decides itself, e.g. turning a fault
         * in managed code into a NullReferenceException. */
        if ((earlier[index].sa_flags & SA_SIGINFO) && earlier[index].sa_sigaction)
        {
            earlier[index].sa_sigaction(signal, info, context);
            return;
        }
        sigaction(signal, &earlier[index], NULL);
        raise(signal);
        return;
    }
}

/* A normal exit leaves the file empty, so a fault that the runtime handled is not a crash. */
static void clear_capture(void)
{
    (void)ftruncate(capture, 0);
}

int hub_record_crashes(const char *path)
{
    void *warm[1];
    struct sigaction action;
    capture = open(path, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0600);
    if (capture < 0)
        return -1;
    /* backtrace() loads its unwinder on first use, which must not happen inside a crash. */
    backtrace(warm, 1);
    atexit(clear_capture);
    memset(&action, 0, sizeof action);
    action.sa_sigaction = on_signal;
    action.sa_flags = SA_SIGINFO | SA_ONSTACK;
    sigemptyset(&action.sa_mask);
    for (size_t index = 0; index < RECORDED_COUNT; index++)
        sigaction(recorded[index], &action, &earlier[index]);
    return 0;
}
