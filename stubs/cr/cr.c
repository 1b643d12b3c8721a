/*
 * Stand-in for the native cr network and chunk-file library, which can't be had here.
 * It offers exactly the ten functions that net2serial (Module1) and the Webcam Server declare,
 * over plain TCP sockets. The wire format is this stand-in's own: every count and length is a
 * 32-bit little-endian number.
 *   file:       name length, name bytes, data length, data bytes
 *   chunk file: block count, then per block: type length, type bytes, option count,
 *               then per option: name length, name bytes, value count, values (32 bit each)
 */
#include <arpa/inet.h>
#include <libgen.h>
#include <netdb.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef struct cr_simple_net_op_t {
    unsigned int sock;
    int fail;
} cr_simple_net_op_t;

typedef struct CRChunkOption_s {
    char *name;
    uint32_t count;
    uint32_t *values;
} CRChunkOption_s;

typedef struct CRChunkBlock_s {
    char *type;
    uint32_t count;
    CRChunkOption_s *options;
} CRChunkBlock_s;

typedef struct CRChunkFile_s {
    uint32_t count;
    CRChunkBlock_s *blocks;
} CRChunkFile_s;

static void net_io(cr_simple_net_op_t *op, void *data, size_t size, int sending)
{
    char *p = data;
    while (!op->fail && size > 0) {
        ssize_t n = sending ? send((int)op->sock, p, size, MSG_NOSIGNAL) : recv((int)op->sock, p, size, 0);
        if (n <= 0) {
            op->fail = 1;
            close((int)op->sock);
        } else {
            p += n;
            size -= (size_t)n;
        }
    }
}

static void send_u32(cr_simple_net_op_t *op, uint32_t value)
{
    unsigned char b[4] = { value & 255, (value >> 8) & 255, (value >> 16) & 255, value >> 24 };
    net_io(op, b, 4, 1);
}

static uint32_t recv_u32(cr_simple_net_op_t *op)
{
    unsigned char b[4] = { 0, 0, 0, 0 };
    net_io(op, b, 4, 0);
    return b[0] | (b[1] << 8) | (b[2] << 16) | ((uint32_t)b[3] << 24);
}

static void send_bytes(cr_simple_net_op_t *op, const void *data, uint32_t size)
{
    send_u32(op, size);
    net_io(op, (void *)data, size, 1);
}

/* Receives a length and that many bytes, NUL-terminated; *size gets the length. */
static char *recv_bytes(cr_simple_net_op_t *op, uint32_t *size)
{
    uint32_t n = recv_u32(op);
    char *data = op->fail ? NULL : malloc((size_t)n + 1);
    if (data != NULL) {
        net_io(op, data, n, 0);
        data[n] = 0;
    }
    *size = n;
    return data;
}

unsigned int cr_simple_net_server(const char *ip, const char *port)
{
    struct addrinfo hints, *addr;
    int sock, on = 1;
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_INET;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(ip, port, &hints, &addr) != 0)
        return (unsigned int)-1;
    sock = socket(addr->ai_family, addr->ai_socktype, 0);
    setsockopt(sock, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
    if (bind(sock, addr->ai_addr, addr->ai_addrlen) != 0 || listen(sock, 4) != 0) {
        close(sock);
        sock = -1;
    }
    freeaddrinfo(addr);
    return (unsigned int)sock;
}

unsigned int cr_simple_net_accept_client(unsigned int server)
{
    return (unsigned int)accept((int)server, NULL, NULL);
}

void cr_simple_net_op_init(cr_simple_net_op_t *op)
{
    memset(op, 0, sizeof *op);
}

int cr_simple_net_op_fail(cr_simple_net_op_t *op)
{
    return op->fail;
}

int crReceiveFile(cr_simple_net_op_t *op, const char *folder, char **path)
{
    uint32_t size;
    char *name = recv_bytes(op, &size);
    char *data = recv_bytes(op, &size);
    FILE *file;
    *path = NULL;
    if (op->fail) {
        free(name);
        free(data);
        return -1;
    }
    *path = malloc(strlen(folder) + strlen(name) + 2);
    sprintf(*path, "%s/%s", folder, basename(name));
    file = fopen(*path, "wb");
    if (file != NULL) {
        fwrite(data, 1, size, file);
        fclose(file);
    }
    free(name);
    free(data);
    return file != NULL ? 0 : -1;
}

CRChunkFile_s *crChunkFileRecvNet(cr_simple_net_op_t *op)
{
    uint32_t b, o, v, size;
    CRChunkFile_s *cf = calloc(1, sizeof *cf);
    cf->count = recv_u32(op);
    cf->blocks = calloc(op->fail ? 0 : cf->count, sizeof *cf->blocks);
    for (b = 0; !op->fail && b < cf->count; b++) {
        CRChunkBlock_s *block = &cf->blocks[b];
        block->type = recv_bytes(op, &size);
        block->count = recv_u32(op);
        block->options = calloc(op->fail ? 0 : block->count, sizeof *block->options);
        for (o = 0; !op->fail && o < block->count; o++) {
            CRChunkOption_s *option = &block->options[o];
            option->name = recv_bytes(op, &size);
            option->count = recv_u32(op);
            option->values = calloc(op->fail ? 0 : option->count, sizeof *option->values);
            for (v = 0; !op->fail && v < option->count; v++)
                option->values[v] = recv_u32(op);
        }
    }
    return op->fail ? NULL : cf;
}

int crChunkFileSendNet(cr_simple_net_op_t *op, CRChunkFile_s *cf)
{
    uint32_t b, o, v;
    send_u32(op, cf->count);
    for (b = 0; b < cf->count; b++) {
        CRChunkBlock_s *block = &cf->blocks[b];
        send_bytes(op, block->type, (uint32_t)strlen(block->type));
        send_u32(op, block->count);
        for (o = 0; o < block->count; o++) {
            send_bytes(op, block->options[o].name, (uint32_t)strlen(block->options[o].name));
            send_u32(op, block->options[o].count);
            for (v = 0; v < block->options[o].count; v++)
                send_u32(op, block->options[o].values[v]);
        }
    }
    return op->fail ? -1 : 0;
}

CRChunkBlock_s *crChunkFileFindTypeID(CRChunkFile_s *cf, const char *type, unsigned int n)
{
    uint32_t b;
    for (b = 0; b < cf->count; b++)
        if (strcmp(cf->blocks[b].type, type) == 0 && n-- == 0)
            return &cf->blocks[b];
    return NULL;
}

static CRChunkOption_s *find_option(CRChunkBlock_s *block, const char *name)
{
    uint32_t o;
    for (o = 0; o < block->count; o++)
        if (strcmp(block->options[o].name, name) == 0)
            return &block->options[o];
    return NULL;
}

unsigned int crChunkBlockOptionAsUints(CRChunkBlock_s *block, const char *name, unsigned int *values, unsigned int max)
{
    CRChunkOption_s *option = find_option(block, name);
    unsigned int count = option == NULL ? 0 : (option->count < max ? option->count : max);
    if (count > 0)
        memcpy(values, option->values, count * sizeof *values);
    return count;
}

void crChunkUintsToBlockOption(CRChunkBlock_s *block, const char *name, const unsigned int *values, unsigned int count)
{
    CRChunkOption_s *option = find_option(block, name);
    if (option == NULL) {
        block->options = realloc(block->options, (block->count + 1) * sizeof *block->options);
        option = &block->options[block->count++];
        option->name = strdup(name);
        option->values = NULL;
    }
    option->values = realloc(option->values, (count > 0 ? count : 1) * sizeof *option->values);
    option->count = count;
    if (count > 0)
        memcpy(option->values, values, count * sizeof *values);
}
