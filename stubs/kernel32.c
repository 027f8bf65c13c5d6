/*
 * Stand-in for Windows' kernel32 on Linux under Mono: only GetPrivateProfileString, the one
 * function that src/Program.cs imports. The build compiles it into libkernel32.so beside
 * FileAccessTester.exe, where Mono looks for the "kernel32" of the DllImport.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Cuts the spaces and the line end off both sides in place; returns the new start. */
static char *Trim(char *str)
{
    char *strEnd;
    while (isspace((unsigned char)*str))
        str++;
    strEnd = str + strlen(str);
    while (strEnd > str && isspace((unsigned char)strEnd[-1]))
        strEnd--;
    *strEnd = '\0';
    return str;
}

/* The caller's buffer holds size characters, so at most size-1 are copied before the NUL. */
static int CopyValue(const char *strValue, char *retVal, int size)
{
    int nLen = 0;
    if (size <= 0)
        return 0;
    while (strValue[nLen] != '\0' && nLen < size - 1)
    {
        retVal[nLen] = strValue[nLen];
        nLen++;
    }
    retVal[nLen] = '\0';
    return nLen;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *retVal, int size, const char *filePath)
{
    FILE *fiIni = fopen(filePath, "r");
    char *strLine = NULL;
    size_t nCap = 0;
    int bInSection = 0;
    /* Stays -1 until the key is found, as a key with an empty value copies 0 characters. */
    int nLen = -1;

    if (fiIni != NULL)
    {
        while (nLen < 0 && getline(&strLine, &nCap, fiIni) != -1)
        {
            char *str = Trim(strLine);
            char *strEquals;
            if (*str == '[')
            {
                char *strClose = strchr(str, ']');
                if (strClose != NULL)
                    *strClose = '\0';
                bInSection = strcasecmp(Trim(str + 1), section) == 0;
            }
            else if (bInSection && (strEquals = strchr(str, '=')) != NULL)
            {
                *strEquals = '\0';
                if (strcasecmp(Trim(str), key) == 0)
                    nLen = CopyValue(Trim(strEquals + 1), retVal, size);
            }
        }
        free(strLine);
        fclose(fiIni);
    }
    if (nLen < 0)
        nLen = CopyValue(def != NULL ? def : "", retVal, size);
    return nLen;
}
