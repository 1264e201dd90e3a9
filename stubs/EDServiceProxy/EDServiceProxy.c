/*
 * Stand-in for the vendor's EDServiceProxy.dll and the customs ED server behind it (for Linux, tests and tries).
 * Built with gcc into a shared library named EDServiceProxy.dll; it exports the calls that
 * src/ServiceModel/EDServiceProxy.cs makes, with the signatures listed at the top of that file.
 *
 * The server is a folder on this machine: the one that the ServiceURL setting names.
 *   workplace.ini        client_name=..., balance=..., tariff_type=... (GetClientInfo)
 *   incoming/NAME.xml    envelopes from the customs side for the client; taken into history on the next poll
 *   chat/NAME.txt        chat messages from the customs side; listed once, then renamed NAME.txt.delivered
 *   chat-out/NAME.txt    chat messages of the client (SendChatMsg)
 *   history/N.xml, N.hdr every message by history id N: the body, and Key=Value lines
 *                        (Session, Order, MessageType, EnvelopeID, InitialEnvelopeID, Date, Ticket, TicketText)
 * Every call returns 0 or an error code; GetLastErrorText gives the text of the thread's last error.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERR_SERVER 2
#define ERR_HANDLE 3
#define ERR_NOT_FOUND 4
#define ERR_WORKPLACE 5
#define ERR_IO 6

#define MAX_CONNECTIONS 64

typedef struct { char* p; size_t len, cap; } buf_t;

static struct { int open; char root[4096]; } connections[MAX_CONNECTIONS];
static __thread char last_error[1024];

static int fail(int code, const char* fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(last_error, sizeof last_error, fmt, ap);
    va_end(ap);
    return code;
}

static void add(buf_t* b, const char* s, size_t n)
{
    if (b->len + n + 1 > b->cap) {
        b->cap = (b->len + n + 1) * 2;
        b->p = realloc(b->p, b->cap);
    }
    memcpy(b->p + b->len, s, n);
    b->len += n;
    b->p[b->len] = 0;
}

static void adds(buf_t* b, const char* s)
{
    add(b, s, strlen(s));
}

static void addf(buf_t* b, const char* fmt, ...)
{
    char tmp[8192];
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(tmp, sizeof tmp, fmt, ap);
    va_end(ap);
    add(b, tmp, n < (int)sizeof tmp ? (size_t)n : sizeof tmp - 1);
}

/* Text as XML character data */
static void add_escaped(buf_t* b, const char* s)
{
    for (; *s; s++) {
        switch (*s) {
        case '<': adds(b, "&lt;"); break;
        case '>': adds(b, "&gt;"); break;
        case '&': adds(b, "&amp;"); break;
        default: add(b, s, 1);
        }
    }
}

/* An element <Name>text</Name> with the text escaped */
static void add_element(buf_t* b, const char* name, const char* text)
{
    addf(b, "<%s>", name);
    add_escaped(b, text);
    addf(b, "</%s>", name);
}

static char* read_file(const char* path, size_t* size)
{
    FILE* f = fopen(path, "rb");
    if (!f) return NULL;
    buf_t b = {0};
    char chunk[65536];
    size_t n;
    adds(&b, "");
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0) add(&b, chunk, n);
    fclose(f);
    if (size) *size = b.len;
    return b.p;
}

static int write_file(const char* path, const char* data, size_t size)
{
    FILE* f = fopen(path, "wb");
    if (!f) return fail(ERR_IO, "Ошибка записи файла %s", path);
    fwrite(data, 1, size, f);
    fclose(f);
    return 0;
}

static int is_dir(const char* path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Text of the first element with this local name (any prefix); entities decoded */
static void xml_text(const char* xml, const char* name, char* out, size_t size)
{
    size_t len = strlen(name);
    out[0] = 0;
    for (const char* p = strchr(xml, '<'); p; p = strchr(p + 1, '<')) {
        const char* tag = p + 1;
        const char* colon = tag + strcspn(tag, ":> /");
        if (*colon == ':') tag = colon + 1;
        if (strncmp(tag, name, len) != 0 || !strchr("> /", tag[len])) continue;
        const char* end = strchr(tag, '>');
        if (!end || end[-1] == '/') return;
        size_t n = 0;
        for (const char* s = end + 1; *s && *s != '<' && n + 1 < size; s++) {
            static const char* entities[][2] = {{"&lt;", "<"}, {"&gt;", ">"}, {"&amp;", "&"}, {"&quot;", "\""}, {"&apos;", "'"}};
            int found = 0;
            for (int i = 0; i < 5 && !found; i++) {
                size_t el = strlen(entities[i][0]);
                if (strncmp(s, entities[i][0], el) == 0) { out[n++] = entities[i][1][0]; s += el - 1; found = 1; }
            }
            if (!found) out[n++] = *s;
        }
        out[n] = 0;
        return;
    }
}

/* Value of Key=Value in a text of lines */
static void kv_value(const char* text, const char* key, char* out, size_t size)
{
    size_t len = strlen(key);
    out[0] = 0;
    for (const char* line = text; line && *line; line = strchr(line, '\n') ? strchr(line, '\n') + 1 : NULL) {
        if (strncmp(line, key, len) == 0 && line[len] == '=') {
            size_t n = strcspn(line + len + 1, "\r\n");
            if (n >= size) n = size - 1;
            memcpy(out, line + len + 1, n);
            out[n] = 0;
            return;
        }
    }
}

/* An element <Name>value</Name> with the value of Key in a text of lines */
static void add_kv_element(buf_t* b, const char* text, const char* key, const char* name)
{
    char value[256];
    kv_value(text, key, value, sizeof value);
    add_element(b, name, value);
}

static int get_root(void* handle, const char** root)
{
    intptr_t slot = (intptr_t)handle - 1;
    if (slot < 0 || slot >= MAX_CONNECTIONS || !connections[slot].open)
        return fail(ERR_HANDLE, "Подключение к сервису не открыто");
    *root = connections[slot].root;
    if (!is_dir(*root))
        return fail(ERR_SERVER, "Сервер ЭД недоступен: %s", *root);
    return 0;
}

static void copy_out(const char* data, size_t size, unsigned char** out, int* length)
{
    *out = malloc(size ? size : 1);
    memcpy(*out, data, size);
    *length = (int)size;
}

static void take_buffer(buf_t* b, unsigned char** out, int* length)
{
    if (!b->p) adds(b, "");
    *out = (unsigned char*)b->p;
    *length = (int)b->len;
}

static void now_text(char* out, size_t size)
{
    time_t t = time(NULL);
    strftime(out, size, "%Y-%m-%dT%H:%M:%S", localtime(&t));
}

static void new_guid(char* out)
{
    unsigned char r[16];
    FILE* f = fopen("/dev/urandom", "rb");
    if (!f || fread(r, 1, sizeof r, f) != sizeof r) {
        srand((unsigned)time(NULL) ^ (unsigned)getpid());
        for (int i = 0; i < 16; i++) r[i] = (unsigned char)rand();
    }
    if (f) fclose(f);
    r[6] = (r[6] & 0x0f) | 0x40;
    r[8] = (r[8] & 0x3f) | 0x80;
    sprintf(out, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
        r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8], r[9], r[10], r[11], r[12], r[13], r[14], r[15]);
}

static int by_number(const struct dirent** a, const struct dirent** b)
{
    return atoi((*a)->d_name) - atoi((*b)->d_name);
}

static int has_suffix(const char* name, const char* suffix)
{
    size_t n = strlen(name), s = strlen(suffix);
    return n > s && strcmp(name + n - s, suffix) == 0;
}

static int is_header_file(const struct dirent* e)
{
    return has_suffix(e->d_name, ".hdr");
}

/* Headers of the history, by id; each entry holds the id and the text of its .hdr file */
typedef struct { int id; char* text; } record_t;

static int load_history(const char* root, record_t** records)
{
    char path[8192];
    struct dirent** names;
    snprintf(path, sizeof path, "%s/history", root);
    int n = scandir(path, &names, is_header_file, by_number);
    if (n < 0) n = 0;
    *records = calloc(n ? n : 1, sizeof(record_t));
    for (int i = 0; i < n; i++) {
        snprintf(path, sizeof path, "%s/history/%s", root, names[i]->d_name);
        (*records)[i].id = atoi(names[i]->d_name);
        (*records)[i].text = read_file(path, NULL);
        if (!(*records)[i].text) (*records)[i].text = strdup("");
        free(names[i]);
    }
    if (n > 0) free(names);
    return n;
}

static void free_history(record_t* records, int n)
{
    for (int i = 0; i < n; i++) free(records[i].text);
    free(records);
}

/* The session of a message: its own, else that of the message it answers, else a new one */
static void find_session(const char* root, const char* own, const char* initialEnvelopeId, char* session)
{
    strcpy(session, own);
    if (*session) return;
    if (*initialEnvelopeId) {
        record_t* records;
        int n = load_history(root, &records);
        char value[256];
        for (int i = 0; i < n && !*session; i++) {
            kv_value(records[i].text, "EnvelopeID", value, sizeof value);
            if (strcmp(value, initialEnvelopeId) == 0) kv_value(records[i].text, "Session", session, 64);
        }
        free_history(records, n);
    }
    if (!*session) new_guid(session);
}

/* Stores a message into the history under the next id */
static int store_message(const char* root, const char* session, int order, const char* messageType, const char* envelopeId,
    const char* initialEnvelopeId, const char* body, size_t bodySize, int* historyId)
{
    record_t* records;
    int n = load_history(root, &records);
    int id = n > 0 ? records[n - 1].id + 1 : 1;
    free_history(records, n);

    char path[8192], date[32];
    buf_t meta = {0};
    now_text(date, sizeof date);
    addf(&meta, "Session=%s\nOrder=%d\nMessageType=%s\nEnvelopeID=%s\nInitialEnvelopeID=%s\nDate=%s\n",
        session, order, messageType, envelopeId, initialEnvelopeId, date);
    snprintf(path, sizeof path, "%s/history/%d.xml", root, id);
    int rc = write_file(path, body, bodySize);
    snprintf(path, sizeof path, "%s/history/%d.hdr", root, id);
    if (rc == 0) rc = write_file(path, meta.p, meta.len);
    free(meta.p);
    *historyId = id;
    return rc;
}

static int find_record(const char* root, const char* sessionId, int historyId, char** text)
{
    char path[8192], session[64];
    snprintf(path, sizeof path, "%s/history/%d.hdr", root, historyId);
    *text = read_file(path, NULL);
    if (*text) {
        kv_value(*text, "Session", session, sizeof session);
        if (strcmp(session, sessionId) == 0) return 0;
        free(*text);
    }
    return fail(ERR_NOT_FOUND, "Сообщение %d сессии %s не найдено", historyId, sessionId);
}

static int by_name(const struct dirent** a, const struct dirent** b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

/* Takes the envelopes of incoming/ into the history as messages for the client (Order 4) */
static int take_incoming(const char* root)
{
    char path[8192];
    struct dirent** names;
    snprintf(path, sizeof path, "%s/incoming", root);
    int n = scandir(path, &names, NULL, by_name);
    int rc = 0;
    for (int i = 0; i < n; i++) {
        if (rc == 0 && has_suffix(names[i]->d_name, ".xml")) {
            size_t size;
            char messageType[256], envelopeId[256], initialEnvelopeId[256], session[64];
            snprintf(path, sizeof path, "%s/incoming/%s", root, names[i]->d_name);
            char* body = read_file(path, &size);
            if (body) {
                int id;
                xml_text(body, "MessageType", messageType, sizeof messageType);
                xml_text(body, "EnvelopeID", envelopeId, sizeof envelopeId);
                xml_text(body, "InitialEnvelopeID", initialEnvelopeId, sizeof initialEnvelopeId);
                find_session(root, "", initialEnvelopeId, session);
                rc = store_message(root, session, 4, messageType, envelopeId, initialEnvelopeId, body, size, &id);
                if (rc == 0) unlink(path);
                free(body);
            }
        }
        free(names[i]);
    }
    if (n > 0) free(names);
    return rc;
}

/* ---------------------------------------------------------------- exports */

int Initialize(const char* login, const char* serverUrl, const char* localTime, void** handle)
{
    (void)login; (void)localTime;
    *handle = NULL;
    if (!is_dir(serverUrl))
        return fail(ERR_SERVER, "Сервер ЭД недоступен: %s", serverUrl);
    for (int i = 0; i < MAX_CONNECTIONS; i++) {
        if (connections[i].open) continue;
        char path[8192];
        const char* folders[] = {"incoming", "chat", "chat-out", "history"};
        for (int f = 0; f < 4; f++) {
            snprintf(path, sizeof path, "%s/%s", serverUrl, folders[f]);
            mkdir(path, 0755);
        }
        snprintf(connections[i].root, sizeof connections[i].root, "%s", serverUrl);
        connections[i].open = 1;
        *handle = (void*)(intptr_t)(i + 1);
        return 0;
    }
    return fail(ERR_SERVER, "Превышено число подключений");
}

int Release(void* handle)
{
    const char* root;
    int rc = get_root(handle, &root);
    if (rc == 0) connections[(intptr_t)handle - 1].open = 0;
    return rc;
}

int SetConnectionOptions(int autoReconnect, int useSystemProxy, int useSSL)
{
    (void)autoReconnect; (void)useSystemProxy; (void)useSSL;
    return 0;
}

int CheckNewMessages(void* handle, unsigned char** data, int* length)
{
    const char* root;
    int rc = get_root(handle, &root);
    if (rc == 0) rc = take_incoming(root);
    if (rc != 0) return rc;

    buf_t b = {0};
    char path[8192], newPath[8300];
    struct dirent** names;
    adds(&b, "<?xml version=\"1.0\" encoding=\"utf-8\"?><MessagesList><ChatMessageList>");
    snprintf(path, sizeof path, "%s/chat", root);
    int n = scandir(path, &names, NULL, by_name);
    for (int i = 0; i < n; i++) {
        if (has_suffix(names[i]->d_name, ".txt")) {
            snprintf(path, sizeof path, "%s/chat/%s", root, names[i]->d_name);
            char* text = read_file(path, NULL);
            if (text) {
                char date[32];
                now_text(date, sizeof date);
                adds(&b, "<ChatMessage><FromType>0</FromType>");
                add_element(&b, "FromCode", "");
                add_element(&b, "FromName", "ТО");
                add_element(&b, "FromTime", date);
                add_element(&b, "Message", text);
                adds(&b, "</ChatMessage>");
                free(text);
                snprintf(newPath, sizeof newPath, "%s.delivered", path);
                rename(path, newPath);
            }
        }
        free(names[i]);
    }
    if (n > 0) free(names);
    adds(&b, "</ChatMessageList><MessageList>");

    record_t* records;
    n = load_history(root, &records);
    for (int i = 0; i < n; i++) {
        char order[16], ticket[16];
        kv_value(records[i].text, "Order", order, sizeof order);
        kv_value(records[i].text, "Ticket", ticket, sizeof ticket);
        if (strcmp(order, "4") != 0 || *ticket) continue;
        adds(&b, "<Header>");
        add_kv_element(&b, records[i].text, "Session", "SessionID");
        addf(&b, "<HistoryId>%d</HistoryId>", records[i].id);
        add_kv_element(&b, records[i].text, "MessageType", "MessageType");
        add_kv_element(&b, records[i].text, "EnvelopeID", "EnvelopeId");
        add_kv_element(&b, records[i].text, "InitialEnvelopeID", "InitialEnvelopeId");
        adds(&b, "<Order>4</Order></Header>");
    }
    free_history(records, n);
    adds(&b, "</MessageList></MessagesList>");
    take_buffer(&b, data, length);
    return 0;
}

int GetMessageBody(void* handle, const char* sessionId, int historyId, unsigned char** data, int* length)
{
    const char* root;
    char* text;
    int rc = get_root(handle, &root);
    if (rc == 0) rc = find_record(root, sessionId, historyId, &text);
    if (rc != 0) return rc;
    free(text);

    char path[8192];
    size_t size;
    snprintf(path, sizeof path, "%s/history/%d.xml", root, historyId);
    char* body = read_file(path, &size);
    if (!body) return fail(ERR_NOT_FOUND, "Тело сообщения %d не найдено", historyId);
    copy_out(body, size, data, length);
    free(body);
    return 0;
}

int SendTicket(void* handle, const char* sessionId, int historyId, int order, const char* messageType, int code, const char* text)
{
    (void)order; (void)messageType;
    const char* root;
    char* record;
    int rc = get_root(handle, &root);
    if (rc == 0) rc = find_record(root, sessionId, historyId, &record);
    if (rc != 0) return rc;

    buf_t b = {0};
    char path[8192];
    add(&b, record, strlen(record));
    addf(&b, "Ticket=%d\nTicketText=%s\n", code, text);
    snprintf(path, sizeof path, "%s/history/%d.hdr", root, historyId);
    rc = write_file(path, b.p, b.len);
    free(b.p);
    free(record);
    return rc;
}

int SendEnvelopedMsg(void* handle, const char* header, const unsigned char* body, int bodyLength,
    int* historyId, unsigned char** sessionId, int* sessionIdLength)
{
    const char* root;
    int rc = get_root(handle, &root);
    if (rc != 0) return rc;

    char own[64], messageType[256], envelopeId[256], initialEnvelopeId[256], order[16], session[64];
    xml_text(header, "SessionID", own, sizeof own);
    xml_text(header, "MessageType", messageType, sizeof messageType);
    xml_text(header, "EnvelopeId", envelopeId, sizeof envelopeId);
    xml_text(header, "InitialEnvelopeId", initialEnvelopeId, sizeof initialEnvelopeId);
    xml_text(header, "Order", order, sizeof order);
    find_session(root, own, initialEnvelopeId, session);
    rc = store_message(root, session, atoi(order), messageType, envelopeId, initialEnvelopeId,
        (const char*)body, (size_t)bodyLength, historyId);
    if (rc == 0) copy_out(session, strlen(session), sessionId, sessionIdLength);
    return rc;
}

int SendChatMsg(void* handle, const char* text)
{
    const char* root;
    int rc = get_root(handle, &root);
    if (rc != 0) return rc;

    char path[8192], name[64];
    new_guid(name);
    snprintf(path, sizeof path, "%s/chat-out/%ld-%s.txt", root, (long)time(NULL), name);
    return write_file(path, text, strlen(text));
}

int GetSessionHistory(void* handle, const char* sessionId, unsigned char** data, int* length)
{
    const char* root;
    int rc = get_root(handle, &root);
    if (rc != 0) return rc;

    record_t* records;
    int n = load_history(root, &records), found = 0;
    buf_t list = {0}, b = {0};
    char value[256], first[32] = "", last[32] = "";
    for (int i = 0; i < n; i++) {
        kv_value(records[i].text, "Session", value, sizeof value);
        if (strcmp(value, sessionId) != 0) continue;
        found++;
        adds(&list, "<History>");
        addf(&list, "<HistoryID>%d</HistoryID>", records[i].id);
        kv_value(records[i].text, "Order", value, sizeof value);
        addf(&list, "<Order>%d</Order>", atoi(value));
        add_kv_element(&list, records[i].text, "MessageType", "MessageType");
        add_kv_element(&list, records[i].text, "EnvelopeID", "EnvelopeID");
        add_kv_element(&list, records[i].text, "InitialEnvelopeID", "InitialEnvelopeID");
        kv_value(records[i].text, "Date", last, sizeof last);
        if (!*first) strcpy(first, last);
        add_element(&list, "Date", last);
        adds(&list, "<BodyExists>true</BodyExists></History>");
    }
    free_history(records, n);
    if (!found) {
        free(list.p);
        return fail(ERR_NOT_FOUND, "Сессия %s не найдена", sessionId);
    }

    adds(&b, "<?xml version=\"1.0\" encoding=\"utf-8\"?><CALVELIASession>");
    add_element(&b, "SessionID", sessionId);
    add_element(&b, "StartDate", first);
    add_element(&b, "LastActionDate", last);
    adds(&b, "<HistoryList>");
    add(&b, list.p, list.len);
    adds(&b, "</HistoryList></CALVELIASession>");
    free(list.p);
    take_buffer(&b, data, length);
    return 0;
}

int GetComputerCode(unsigned char** data, int* length)
{
    char* id = read_file("/etc/machine-id", NULL);
    if (!id) id = read_file("/var/lib/dbus/machine-id", NULL);
    if (!id) {
        id = calloc(256, 1);
        gethostname(id, 255);
    }
    uint64_t hash = 14695981039346656037ULL;
    for (const char* p = id; *p && *p != '\n'; p++) hash = (hash ^ (unsigned char)*p) * 1099511628211ULL;
    free(id);

    char code[32];
    snprintf(code, sizeof code, "%04X-%04X-%04X-%04X", (unsigned)(hash >> 48) & 0xffff, (unsigned)(hash >> 32) & 0xffff,
        (unsigned)(hash >> 16) & 0xffff, (unsigned)hash & 0xffff);
    copy_out(code, strlen(code), data, length);
    return 0;
}

int GetClientInfo(const char* login, const char* serverUrl, unsigned char** data, int* length)
{
    (void)login;
    char path[8192], value[1024];
    snprintf(path, sizeof path, "%s/workplace.ini", serverUrl);
    char* workplace = read_file(path, NULL);
    if (!workplace) return fail(ERR_WORKPLACE, "Рабочее место не зарегистрировано на сервере %s", serverUrl);

    unsigned char* code;
    int codeLength;
    GetComputerCode(&code, &codeLength);

    buf_t b = {0};
    addf(&b, "<?xml version=\"1.0\" encoding=\"utf-8\"?><env:Envelope xmlns:env=\"http://schemas.xmlsoap.org/soap/envelope/\">"
        "<env:Body><ns2:getWorkplaceInfoResponse xmlns:ns2=\"http://ru.evvetec.di.connectors:1.1.0\" "
        "xmlns:ns3=\"http://ru.evvetec.di.connectors/xsd:1.1.0\"><return><ns3:WorkplaceInfo>");
    const char* keys[] = {"balance", "client_name", "tariff_type"};
    for (int i = 0; i < 3; i++) {
        char name[32];
        kv_value(workplace, keys[i], value, sizeof value);
        snprintf(name, sizeof name, "ns3:%s", keys[i]);
        add_element(&b, name, value);
    }
    adds(&b, "</ns3:WorkplaceInfo><ComputerCode>");
    add(&b, (const char*)code, (size_t)codeLength);
    adds(&b, "</ComputerCode></return></ns2:getWorkplaceInfoResponse></env:Body></env:Envelope>");
    free(code);
    free(workplace);
    take_buffer(&b, data, length);
    return 0;
}

int GetLastErrorText(unsigned char** data, int* length)
{
    copy_out(last_error, strlen(last_error), data, length);
    return 0;
}

void FreeBuffer(void* data)
{
    free(data);
}
