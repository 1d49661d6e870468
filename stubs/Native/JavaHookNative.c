/*
 * JavaHookNative.dll (製品の Java Access Bridge 呼び出し DLL) の代役。
 * Java アプリケーションの代わりに、環境変数 JAVAHOOK_TREE が指すテキストファイルの木を答える。
 * 1 行 1 オブジェクト、深さは先頭のタブの数: role,name,x,y,width,height,states
 * (states は残り全部、例 "enabled,visible,showing")。コンテキストはオブジェクト番号 (1 から、0 はなし)。
 * JavaHook.cs (DorbeTo.Hook.JavaHook) が呼ぶ入口だけを持つ。
 */
#include <stdint.h>
#include <stdlib.h>
#include <stdio.h>
#include <string.h>

typedef uint16_t wchar16;

/* JavaHook.AccessibleContextInfoRaw と同じ並び (CharSet.Unicode、int は 4 バイト) */
typedef struct {
    wchar16 name[1024];
    wchar16 description[1024];
    wchar16 role[256];
    wchar16 role_en_US[256];
    wchar16 states[256];
    wchar16 states_en_US[256];
    int32_t indexInParent, childrenCount, x, y, width, height;
    int32_t accessibleComponent, accessibleAction, accessibleSelection, accessibleText, accessibleInterfaces;
} AccessibleContextInfoRaw;

typedef struct {
    char role[256], name[1024], states[256];
    int x, y, width, height, parent, index, count;
    int *children;
    char *selected;
    wchar16 *text;
} Node;

static Node *nodes;
static int nodeCount = -1;

/* UTF-8 を UTF-16 に (BMP のみ) */
static void toUtf16(wchar16 *dst, const char *src, size_t size)
{
    const unsigned char *s = (const unsigned char *)src;
    size_t n = 0;
    while (*s && n + 1 < size) {
        unsigned c = *s++;
        if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
        dst[n++] = (wchar16)c;
    }
    dst[n] = 0;
}

static size_t length16(const wchar16 *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* マネージ側が解放する (Mono は g_free = free) ので malloc で確保する */
static wchar16 *copy16(const wchar16 *s)
{
    size_t size = (length16(s) + 1) * sizeof(wchar16);
    wchar16 *p = malloc(size);
    memcpy(p, s, size);
    return p;
}

/* 木を一度だけ読む。読めなければ 0 */
static int load(void)
{
    if (nodeCount >= 0) return nodeCount > 0;
    nodeCount = 0;
    const char *path = getenv("JAVAHOOK_TREE");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return 0;
    char line[2048];
    int last[64], lastDepth = -1;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        int depth = (int)strspn(line, "\t"), k = 0;
        char *field[7], *p = line + depth;
        field[k++] = p;
        while (k < 7 && (p = strchr(p, ','))) {
            *p++ = 0;
            field[k++] = p;
        }
        if (k < 6 || depth >= 64 || depth > lastDepth + 1) continue;
        nodes = realloc(nodes, (nodeCount + 1) * sizeof(Node));
        Node *n = &nodes[nodeCount];
        memset(n, 0, sizeof *n);
        snprintf(n->role, sizeof n->role, "%s", field[0]);
        snprintf(n->name, sizeof n->name, "%s", field[1]);
        snprintf(n->states, sizeof n->states, "%s", k == 7 ? field[6] : "");
        n->x = atoi(field[2]); n->y = atoi(field[3]); n->width = atoi(field[4]); n->height = atoi(field[5]);
        n->parent = depth > 0 ? last[depth - 1] : -1;
        n->index = -1;
        if (n->parent >= 0) {
            Node *up = &nodes[n->parent];
            up->children = realloc(up->children, (up->count + 1) * sizeof(int));
            n->index = up->count;
            up->children[up->count++] = nodeCount;
        }
        last[lastDepth = depth] = nodeCount++;
    }
    fclose(f);
    for (int i = 0; i < nodeCount; i++) nodes[i].selected = calloc(nodes[i].count + 1, 1);
    return nodeCount > 0;
}

static Node *node(int64_t context)
{
    return load() && context >= 1 && context <= nodeCount ? &nodes[context - 1] : NULL;
}

static int64_t child(int64_t context, int index)
{
    Node *n = node(context);
    return n && index >= 0 && index < n->count ? n->children[index] + 1 : 0;
}

int JavaHook_Start(void) { return load(); }
int JavaHook_Stop(void) { return load(); }
int JavaHook_WaitForHello(uint32_t timeoutMs) { return load(); }
int JavaHook_RestartAccessBridge(void) { return load(); }
int JavaHook_IsJavaWindow(void *window) { return window && load(); }

int64_t JavaHook_GetAccessibleContextFromHWND(void *target)
{
    return target && load() ? 1 : 0;
}

int JavaHook_GetAccessibleContextInfo(int64_t context, AccessibleContextInfoRaw *info)
{
    Node *n = node(context);
    if (!n) return 0;
    memset(info, 0, sizeof *info);
    toUtf16(info->name, n->name, 1024);
    toUtf16(info->role, n->role, 256);
    toUtf16(info->role_en_US, n->role, 256);
    toUtf16(info->states, n->states, 256);
    toUtf16(info->states_en_US, n->states, 256);
    info->indexInParent = n->index;
    info->childrenCount = n->count;
    info->x = n->x; info->y = n->y; info->width = n->width; info->height = n->height;
    info->accessibleComponent = 1;
    return 1;
}

/* 実物のようにオブジェクトを解放するものはない */
int JavaHook_ReleaseJavaObject(int64_t javaObject) { return 1; }

/* 座標の下にある最も深いオブジェクト */
int JavaHook_GetAccessibleContextAt(int64_t parentContext, int x, int y, int64_t *context)
{
    Node *n = node(parentContext);
    *context = 0;
    if (!n || x < n->x || y < n->y || x >= n->x + n->width || y >= n->y + n->height) return 0;
    *context = parentContext;
    for (int i = 0; i < n->count; i++) {
        int64_t found;
        if (JavaHook_GetAccessibleContextAt(n->children[i] + 1, x, y, &found)) {
            *context = found;
            break;
        }
    }
    return 1;
}

int64_t JavaHook_GetAccessibleChildFromContext(int64_t parentContext, int index) { return child(parentContext, index); }

int64_t JavaHook_GetAccessibleParentFromContext(int64_t childContext)
{
    Node *n = node(childContext);
    return n ? n->parent + 1 : 0;
}

int64_t JavaHook_GetTopLevelObject(int64_t context)
{
    Node *n = node(context);
    while (n && n->parent >= 0) {
        context = n->parent + 1;
        n = node(context);
    }
    return n ? context : 0;
}

int JavaHook_Click(int64_t context) { return node(context) != NULL; }

int JavaHook_SetTextContents(int64_t context, const wchar16 *text)
{
    Node *n = node(context);
    if (!n || !text) return 0;
    free(n->text);
    n->text = copy16(text);
    return 1;
}

wchar16 *JavaHook_GetText(int64_t text)
{
    static const wchar16 empty[1] = { 0 };
    Node *n = node(text);
    return n ? copy16(n->text ? n->text : empty) : NULL;
}

int JavaHook_AddAccessibleSelectionFromContext(int64_t selection, int index)
{
    Node *n = node(selection);
    if (!n || index < 0 || index >= n->count) return 0;
    n->selected[index] = 1;
    return 1;
}

int JavaHook_RemoveAccessibleSelectionFromContext(int64_t selection, int index)
{
    Node *n = node(selection);
    if (!n || index < 0 || index >= n->count) return 0;
    n->selected[index] = 0;
    return 1;
}

int JavaHook_GetAccessibleSelectionCountFromContext(int64_t selection)
{
    Node *n = node(selection);
    int count = 0;
    for (int i = 0; n && i < n->count; i++) count += n->selected[i];
    return count;
}

int JavaHook_ClearAccessibleSelectionFromContext(int64_t selection)
{
    Node *n = node(selection);
    if (!n) return 0;
    memset(n->selected, 0, n->count);
    return 1;
}

/* 選択中の index 番目の子 */
int64_t JavaHook_GetAccessibleSelectionFromContext(int64_t selection, int index)
{
    Node *n = node(selection);
    for (int i = 0; n && i < n->count; i++) {
        if (n->selected[i] && index-- == 0) return n->children[i] + 1;
    }
    return 0;
}

/* 表の行はその子、セルは行の子 */
int JavaHook_GetAccessibleTableRowCount(int64_t parentContext)
{
    Node *n = node(parentContext);
    return n ? n->count : 0;
}

int JavaHook_GetAccessibleTableColumnCount(int64_t parentContext)
{
    Node *row = node(child(parentContext, 0));
    return row ? row->count : 0;
}

int64_t JavaHook_GetAccessibleTableCellInfo(int64_t table, int row, int column)
{
    return child(child(table, row), column);
}

wchar16 *JavaHook_GetVersion(void)
{
    wchar16 version[64];
    toUtf16(version, "JavaHookNative stand-in 1.0", 64);
    return copy16(version);
}
