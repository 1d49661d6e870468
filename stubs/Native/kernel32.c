/*
 * kernel32.dll の代役。Win32Event (DorbeTo.Hook) と JABAgent が呼ぶ入口だけを持つ。
 * 名前付きイベントはプロセスをまたぐ POSIX 名前付きセマフォ ("/" + 名前) で、手動リセットとして扱う
 * (値 1 がシグナル状態)。作るのは呼び出し元の相手側 (sem_open(O_CREAT))。
 */
#define _GNU_SOURCE
#include <errno.h>
#include <semaphore.h>
#include <stdint.h>
#include <time.h>
#include <unistd.h>

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define INFINITE 0xFFFFFFFF

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)gettid();
}

/* 誰も作っていないイベントは開けない (NULL) */
void *OpenEvent(uint32_t dwDesiredAccess, int bInheritHandle, const uint16_t *lpName)
{
    char name[256] = "/";
    int n = 1;
    for (; *lpName && n < 255; lpName++) name[n++] = *lpName < 0x80 && *lpName != '/' ? (char)*lpName : '_';
    name[n] = 0;
    sem_t *sem = sem_open(name, 0);
    return sem == SEM_FAILED ? NULL : sem;
}

int SetEvent(void *hEvent)
{
    int value;
    if (sem_getvalue(hEvent, &value) != 0) return 0;
    return value > 0 || sem_post(hEvent) == 0;
}

int ResetEvent(void *hEvent)
{
    while (sem_trywait(hEvent) == 0) {
    }
    return 1;
}

/* シグナル状態になるまで待ち、手動リセットなので値を戻す */
uint32_t WaitForSingleObject(void *hHandle, uint32_t dwMilliseconds)
{
    int r;
    if (dwMilliseconds == INFINITE) {
        while ((r = sem_wait(hHandle)) != 0 && errno == EINTR) {
        }
    } else {
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_sec += dwMilliseconds / 1000;
        until.tv_nsec += (long)(dwMilliseconds % 1000) * 1000000;
        if (until.tv_nsec >= 1000000000) {
            until.tv_sec++;
            until.tv_nsec -= 1000000000;
        }
        while ((r = sem_timedwait(hHandle, &until)) != 0 && errno == EINTR) {
        }
    }
    if (r != 0) return errno == ETIMEDOUT ? WAIT_TIMEOUT : WAIT_FAILED;
    sem_post(hHandle);
    return WAIT_OBJECT_0;
}

int CloseHandle(void *hObject)
{
    return sem_close(hObject) == 0;
}
