/*
 * user32.dll (Windows のウィンドウ・入力 API) の代役。
 * JABAgent (GenericClass.NativeMethods) が呼ぶ入口だけを持つ。画面は Java のウィンドウ 1 つだけとみなす。
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* 唯一のウィンドウのハンドル */
#define JAVA_WINDOW ((void *)0x10010)

static char *messages[256];
static int messageCount;

/* Windows の POINT (値渡し) */
typedef struct { int32_t x, y; } POINT;

/* x, y が 0 以上なら Java のウィンドウの上、それ以外はウィンドウなし */
void *WindowFromPoint(POINT point)
{
    return point.x >= 0 && point.y >= 0 ? JAVA_WINDOW : NULL;
}

uint32_t GetWindowThreadProcessId(void *hWnd, uint32_t *lpdwProcessId)
{
    *lpdwProcessId = hWnd ? (uint32_t)getpid() : 0;
    return hWnd ? (uint32_t)gettid() : 0;
}

/* マウスはないので何もしない */
void mouse_event(uint32_t dwFlags, int dx, int dy, uint32_t dwData, uintptr_t dwExtraInfo)
{
}

uintptr_t GetMessageExtraInfo(void)
{
    return 0;
}

/* 名前ごとに一つの番号 (0xC000 から) */
uint32_t RegisterWindowMessage(const char *lpString)
{
    for (int i = 0; i < messageCount; i++) {
        if (strcmp(messages[i], lpString) == 0) return 0xC000 + i;
    }
    if (messageCount == 256) return 0;
    messages[messageCount] = strdup(lpString);
    return 0xC000 + messageCount++;
}

/* フックを呼ぶメッセージはないので、登録したことだけを返す */
void *SetWindowsHookEx(int hookType, void *lpfn, void *hMod, uint32_t dwThreadId)
{
    return lpfn ? (void *)(intptr_t)(0x20000 + hookType) : NULL;
}

void *UnhookWindowsHookEx(void *hhk)
{
    return hhk ? (void *)1 : NULL;
}

void *CallNextHookEx(void *hhk, int nCode, void *wParam, void *lParam)
{
    return NULL;
}
