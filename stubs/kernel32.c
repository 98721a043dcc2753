/*
 * Windows の kernel32 の代替 (Linux 用スタブ)。
 * IniUtil が DllImport("kernel32") で呼ぶ GetPrivateProfileString だけを持つ。
 * ビルド: gcc -shared -fPIC -o libkernel32.so kernel32.c
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

/* 前後の空白を除く */
static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = '\0';
    return s;
}

/* src を最大 size-1 バイト dst に書き、書いたバイト数を返す */
static int copy(char *dst, const char *src, int size)
{
    int n;
    if (size <= 0) return 0;
    n = (int)strlen(src);
    if (n > size - 1) n = size - 1;
    memcpy(dst, src, n);
    dst[n] = '\0';
    return n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    char line[4096];
    int inSection = 0;
    FILE *fp = fopen(filePath, "r");
    if (fp == NULL) return copy(retVal, def ? def : "", size);

    while (fgets(line, sizeof(line), fp) != NULL)
    {
        char *p = trim(line);
        char *eq;
        if (*p == '[')
        {
            char *end = strchr(p, ']');
            if (end != NULL) *end = '\0';
            inSection = strcasecmp(trim(p + 1), section) == 0;
            continue;
        }
        if (!inSection || (eq = strchr(p, '=')) == NULL) continue;
        *eq = '\0';
        if (strcasecmp(trim(p), key) == 0)
        {
            fclose(fp);
            return copy(retVal, trim(eq + 1), size);
        }
    }
    fclose(fp);
    return copy(retVal, def ? def : "", size);
}
