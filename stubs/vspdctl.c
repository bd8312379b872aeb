/* Stand-in for the virtual serial port driver's control library (vspdctl64.dll, vspdctl.dll).
 * The driver is a device and is not rebuilt here. This library keeps the port pairs it holds in
 * a text file, one pair a line, named by VSPD_PAIRS (default vspd_pairs.txt in the working folder),
 * so that one run sees what the last one did. Only the calls that vspdCmd64 and vspdCmd make. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_PAIRS 64
#define NAME_LEN 64

static const char *pairs_file(void)
{
    const char *path = getenv("VSPD_PAIRS");
    return path && *path ? path : "vspd_pairs.txt";
}

int CreatePair(const char *comName1, const char *comName2)
{
    FILE *f = fopen(pairs_file(), "a");
    if (!f)
        return 0;
    fprintf(f, "%s %s\n", comName1, comName2);
    return fclose(f) == 0;
}

int DeleteAll(void)
{
    FILE *f = fopen(pairs_file(), "w");
    return f && fclose(f) == 0;
}

/* One record a port, as the program's _PORT_INFORMATION reads it. */
struct port_information {
    unsigned long long NextOffset, NameOffset, Instance, ConnectedInstance;
};

/* Answers with every port of the pairs held: the records first, chained by NextOffset, then
 * their zero-terminated names. Port n (from 1, in the file's order) is paired with the other port
 * of its line. An empty bus answers one record with NameOffset 0. False when it does not fit. */
int QueryBus(void *inBuffer, long long inBufferSize, void *outBuffer, long long outBufferSize)
{
    char names[2 * MAX_PAIRS][NAME_LEN];
    int count = 0;
    FILE *f = fopen(pairs_file(), "r");
    if (f) {
        while (count < 2 * MAX_PAIRS &&
               fscanf(f, "%63s %63s", names[count], names[count + 1]) == 2)
            count += 2;
        fclose(f);
    }
    size_t records = (count ? count : 1) * sizeof(struct port_information);
    size_t size = records;
    for (int i = 0; i < count; i++)
        size += strlen(names[i]) + 1;
    if (!outBuffer || outBufferSize < 0 || size > (size_t)outBufferSize)
        return 0;
    memset(outBuffer, 0, records);
    struct port_information *port = outBuffer;
    char *name = (char *)outBuffer + records;
    for (int i = 0; i < count; i++) {
        port[i].NextOffset = i + 1 < count ? (i + 1) * sizeof *port : 0;
        port[i].NameOffset = name - (char *)outBuffer;
        port[i].Instance = i + 1;
        port[i].ConnectedInstance = (i ^ 1) + 1;
        strcpy(name, names[i]);
        name += strlen(names[i]) + 1;
    }
    return 1;
}
