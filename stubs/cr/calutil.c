/*
 * Stand-in for calutil, the calibration client: another program, which can't be had here.
 *   calutil HOST PORT snake PICTURE [name=value ...]
 * connects to the snake server, sends the picture and a chunk file with one "snake" block
 * carrying the options given, and prints the "outer" and "inner" points that come back.
 *   calutil HOST PORT webcam COMMAND
 * sends the Webcam Server a chunk file with one "webcam" block whose "command" is COMMAND (a number
 * or one of the names below) and prints the "status" that comes back.
 * It speaks the wire format of the cr stand-in, whose code it is built with.
 */
#include "cr.c"

static const char *commands[] = { "capture", "exposure", "focus", "init", "disconnect", "whitebalance" };

/* Prints the option's values, as x,y pairs when pairs is set. */
static void print_option(CRChunkBlock_s *block, const char *name, int pairs)
{
    CRChunkOption_s *option = find_option(block, name);
    uint32_t v;
    printf("%s:", name);
    for (v = 0; option != NULL && v + pairs < option->count; v += 1 + pairs)
        printf(pairs ? " %u,%u" : " %u", option->values[v], pairs ? option->values[v + 1] : 0);
    printf("\n");
}

int main(int argc, char **argv)
{
    struct addrinfo hints, *addr;
    cr_simple_net_op_t op;
    CRChunkBlock_s block = { argc > 3 ? argv[3] : "", 0, NULL };
    CRChunkFile_s cf = { 1, &block }, *answer;
    FILE *file = NULL;
    char *data = NULL;
    long size = 0;
    int i, snake = argc >= 5 && strcmp(argv[3], "snake") == 0;
    unsigned int command = 0;

    if (!snake && (argc != 5 || strcmp(argv[3], "webcam") != 0)) {
        fprintf(stderr, "usage: calutil HOST PORT snake PICTURE [name=value ...]\n"
                        "       calutil HOST PORT webcam capture|exposure|focus|init|disconnect|whitebalance|NUMBER\n");
        return 2;
    }
    if (snake) {
        file = fopen(argv[4], "rb");
        if (file == NULL) {
            perror(argv[4]);
            return 1;
        }
        fseek(file, 0, SEEK_END);
        size = ftell(file);
        rewind(file);
        data = malloc((size_t)size);
        size = (long)fread(data, 1, (size_t)size, file);
        fclose(file);
    } else {
        command = (unsigned int)strtoul(argv[4], NULL, 0);
        for (i = 0; i < 6; i++)
            if (strcmp(argv[4], commands[i]) == 0)
                command = (unsigned int)i + 1;
        crChunkUintsToBlockOption(&block, "command", &command, 1);
    }

    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_INET;
    hints.ai_socktype = SOCK_STREAM;
    cr_simple_net_op_init(&op);
    if (getaddrinfo(argv[1], argv[2], &hints, &addr) != 0) {
        fprintf(stderr, "calutil: unknown host %s\n", argv[1]);
        return 1;
    }
    op.sock = (unsigned int)socket(addr->ai_family, addr->ai_socktype, 0);
    if (connect((int)op.sock, addr->ai_addr, addr->ai_addrlen) != 0) {
        perror("calutil: connect");
        return 1;
    }
    freeaddrinfo(addr);

    for (i = 5; snake && i < argc; i++) {
        char *value = strchr(argv[i], '=');
        unsigned int number;
        if (value == NULL) {
            fprintf(stderr, "calutil: %s is not name=value\n", argv[i]);
            return 2;
        }
        *value++ = 0;
        number = (unsigned int)strtoul(value, NULL, 0);
        crChunkUintsToBlockOption(&block, argv[i], &number, 1);
    }

    if (snake) {
        send_bytes(&op, basename(argv[4]), (uint32_t)strlen(basename(argv[4])));
        send_bytes(&op, data, (uint32_t)size);
    }
    crChunkFileSendNet(&op, &cf);
    answer = crChunkFileRecvNet(&op);
    if (answer == NULL || crChunkFileFindTypeID(answer, argv[3], 0) == NULL) {
        fprintf(stderr, "calutil: no answer\n");
        return 1;
    }
    if (snake) {
        print_option(crChunkFileFindTypeID(answer, "snake", 0), "outer", 1);
        print_option(crChunkFileFindTypeID(answer, "snake", 0), "inner", 1);
    } else {
        print_option(crChunkFileFindTypeID(answer, "webcam", 0), "status", 0);
    }
    close((int)op.sock);
    return 0;
}
