/*
 * Stand-in for the Windows host, used only off Windows (see README and DESIGN).
 *
 * It exports, under their Windows names, the cldapi.dll, kernel32.dll and shell32.dll functions
 * that the library's P/Invoke declarations call, and does their work on the Linux file system:
 * a HANDLE is a file descriptor, a file ID is the inode number and the volume serial the device,
 * placeholder state lives in user.cf.* extended attributes, and an alternate data stream
 * "file:name" is the sibling file of that name. Errors come back as Windows error codes (errno,
 * read by SetLastError marshaling) and HRESULTs.
 *
 * It also exports the operating system's side (Stub* functions): a user working through the file
 * browser lists a folder, reads, opens, closes, deletes or renames an item; the connected sync
 * root's callbacks are raised with CF_CALLBACK_INFO / CF_CALLBACK_PARAMETERS as Windows fills
 * them, and the call completes when the provider answers through CfExecute, or gives up after a
 * bounded wait (WIN32STUB_TIMEOUT_MS, 60000 by default).
 *
 * The build places this one shared library next to the binaries under the names cldapi.dll,
 * kernel32.dll and shell32.dll, as links to one file, so its state is shared.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <sys/types.h>
#include <sys/xattr.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef int32_t BOOL;
typedef intptr_t HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)-1)
#define S_OK 0
#define E_INVALIDARG ((HRESULT)0x80070057)
#define HRESULT_FROM_WIN32(x) ((HRESULT)((x) <= 0 ? (x) : (((x) & 0xFFFF) | 0x80070000)))
#define HRESULT_FROM_NT(x) ((HRESULT)((x) | 0x10000000))

/* Win32 error codes. */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NO_MORE_FILES 18
#define ERROR_BAD_LENGTH 24
#define ERROR_HANDLE_EOF 38
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_ALREADY_EXISTS 183
#define ERROR_MORE_DATA 234
#define ERROR_CLOUD_FILE_PROVIDER_NOT_RUNNING 362
#define ERROR_NOT_A_CLOUD_FILE 376
#define ERROR_CLOUD_FILE_NOT_IN_SYNC 377
#define ERROR_CLOUD_FILE_ALREADY_CONNECTED 378
#define ERROR_CLOUD_FILE_INVALID_REQUEST 380
#define ERROR_NOT_A_CLOUD_SYNC_ROOT 405
#define ERROR_CLOUD_FILE_REQUEST_TIMEOUT 426

/* FILE_ATTRIBUTE_* */
#define FILE_ATTRIBUTE_READONLY 0x1
#define FILE_ATTRIBUTE_HIDDEN 0x2
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_ARCHIVE 0x20
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400
#define FILE_ATTRIBUTE_OFFLINE 0x1000
#define FILE_ATTRIBUTE_PINNED 0x80000
#define FILE_ATTRIBUTE_UNPINNED 0x100000
#define FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS 0x400000
#define FILE_FLAG_BACKUP_SEMANTICS 0x2000000
#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu

#define GENERIC_WRITE 0x40000000u
#define FILE_WRITE_DATA 0x2u
#define FILE_APPEND_DATA 0x4u

/* ---------------------------------------------------------------- cfapi.h structures */

typedef struct { int64_t Internal; } CF_CONNECTION_KEY;

typedef struct {
    int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
    uint32_t FileAttributes;
} FILE_BASIC_INFO;

typedef struct {
    FILE_BASIC_INFO BasicInfo;
    int64_t FileSize;
} CF_FS_METADATA;

typedef struct {
    const WCHAR *RelativeFileName;
    CF_FS_METADATA FsMetadata;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    uint32_t Flags;
    HRESULT Result;
    int64_t CreateUsn;
} CF_PLACEHOLDER_CREATE_INFO;

typedef struct {
    uint32_t StructSize;
    uint32_t ProcessId;
    const WCHAR *ImageFileName;
    const WCHAR *PackageName;
    const WCHAR *ApplicationId;
    const WCHAR *CommandLine;
    uint32_t SessionId;
} CF_PROCESS_INFO;

typedef struct {
    uint32_t StructSize;
    CF_CONNECTION_KEY ConnectionKey;
    void *CallbackContext;
    const WCHAR *VolumeGuidName;
    const WCHAR *VolumeDosName;
    uint32_t VolumeSerialNumber;
    int64_t SyncRootFileId;
    const void *SyncRootIdentity;
    uint32_t SyncRootIdentityLength;
    int64_t FileId;
    int64_t FileSize;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    const WCHAR *NormalizedPath;
    int64_t TransferKey;
    uint8_t PriorityHint;
    void *CorrelationVector;
    CF_PROCESS_INFO *ProcessInfo;
    int64_t RequestKey;
} CF_CALLBACK_INFO;

typedef struct {
    uint32_t ParamSize;
    union {
        struct { uint32_t Flags; int64_t RequiredFileOffset, RequiredLength, OptionalFileOffset, OptionalLength, LastDehydrationTime; uint32_t LastDehydrationReason; } FetchData;
        struct { uint32_t Flags; int64_t RequiredFileOffset, RequiredLength; } ValidateData;
        struct { uint32_t Flags; } Cancel;
        struct { uint32_t Flags; const WCHAR *Pattern; } FetchPlaceholders;
        struct { uint32_t Flags; } OpenCompletion;
        struct { uint32_t Flags; } CloseCompletion;
        struct { uint32_t Flags; } Delete;
        struct { uint32_t Flags; } DeleteCompletion;
        struct { uint32_t Flags; const WCHAR *TargetPath; } Rename;
        struct { uint32_t Flags; const WCHAR *SourcePath; } RenameCompletion;
    };
} CF_CALLBACK_PARAMETERS;

typedef void (*CF_CALLBACK)(const CF_CALLBACK_INFO *, const CF_CALLBACK_PARAMETERS *);

typedef struct { uint32_t Type; CF_CALLBACK Callback; } CF_CALLBACK_REGISTRATION;

enum {
    CB_FETCH_DATA = 0, CB_VALIDATE_DATA = 1, CB_CANCEL_FETCH_DATA = 2, CB_FETCH_PLACEHOLDERS = 3,
    CB_CANCEL_FETCH_PLACEHOLDERS = 4, CB_OPEN_COMPLETION = 5, CB_CLOSE_COMPLETION = 6,
    CB_DEHYDRATE = 7, CB_DEHYDRATE_COMPLETION = 8, CB_DELETE = 9, CB_DELETE_COMPLETION = 10,
    CB_RENAME = 11, CB_RENAME_COMPLETION = 12, CB_COUNT = 13, CB_NONE = 0xFFFFFFFFu
};

typedef struct {
    uint32_t StructSize;
    uint32_t Type;
    CF_CONNECTION_KEY ConnectionKey;
    int64_t TransferKey;
    const void *CorrelationVector;
    const void *SyncStatus;
    int64_t RequestKey;
} CF_OPERATION_INFO;

typedef struct {
    uint32_t ParamSize;
    union {
        struct { uint32_t Flags; uint32_t CompletionStatus; const void *Buffer; int64_t Offset, Length; } TransferData;
        struct { uint32_t Flags; uint32_t CompletionStatus; void *Buffer; int64_t Offset, Length, ReturnedLength; } RetrieveData;
        struct { uint32_t Flags; uint32_t CompletionStatus; int64_t Offset, Length; } AckData;
        struct { uint32_t Flags; uint32_t CompletionStatus; int64_t PlaceholderTotalCount; CF_PLACEHOLDER_CREATE_INFO *PlaceholderArray; uint32_t PlaceholderCount; uint32_t EntriesProcessed; } TransferPlaceholders;
        struct { uint32_t Flags; uint32_t CompletionStatus; } AckDelete;
        struct { uint32_t Flags; uint32_t CompletionStatus; } AckRename;
    };
} CF_OPERATION_PARAMETERS;

enum { OP_TRANSFER_DATA = 0, OP_RETRIEVE_DATA = 1, OP_ACK_DATA = 2, OP_RESTART_HYDRATION = 3,
       OP_TRANSFER_PLACEHOLDERS = 4, OP_ACK_DEHYDRATE = 5, OP_ACK_DELETE = 6, OP_ACK_RENAME = 7 };

typedef struct {
    int64_t OnDiskDataSize, ValidatedDataSize, ModifiedDataSize, PropertiesSize;
    uint32_t PinState, InSyncState;
    int64_t FileId, SyncRootFileId;
    uint32_t FileIdentityLength;
    uint8_t FileIdentity[1];
} CF_PLACEHOLDER_STANDARD_INFO;

typedef struct {
    uint32_t PinState, InSyncState;
    int64_t FileId, SyncRootFileId;
    uint32_t FileIdentityLength;
    uint8_t FileIdentity[1];
} CF_PLACEHOLDER_BASIC_INFO;

/* CF_UPDATE_FLAGS */
#define CF_UPDATE_FLAG_MARK_IN_SYNC 0x2
#define CF_UPDATE_FLAG_DEHYDRATE 0x4
#define CF_UPDATE_FLAG_ENABLE_ON_DEMAND_POPULATION 0x8
#define CF_UPDATE_FLAG_DISABLE_ON_DEMAND_POPULATION 0x10
#define CF_UPDATE_FLAG_REMOVE_FILE_IDENTITY 0x20
#define CF_UPDATE_FLAG_CLEAR_IN_SYNC 0x40
/* CF_PLACEHOLDER_CREATE_FLAGS */
#define CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION 0x1
#define CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC 0x2
/* CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS */
#define CF_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION 0x2
/* CF_CONNECT_FLAGS */
#define CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO 0x2
#define CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH 0x4

/* ---------------------------------------------------------------- helpers */

static void set_error(uint32_t code) { errno = (int)code; }

static uint32_t win32_from_errno(int e)
{
    switch (e) {
    case 0: return 0;
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: case EROFS: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case EEXIST: return ERROR_FILE_EXISTS;
    case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
    case ERANGE: return ERROR_MORE_DATA;
    default: return ERROR_INVALID_PARAMETER;
    }
}

static size_t wlen(const WCHAR *s) { size_t n = 0; if (s) while (s[n]) n++; return n; }

/* UTF-16 to UTF-8; the caller frees the result. */
static char *w2u(const WCHAR *s)
{
    if (!s) return NULL;
    size_t n = wlen(s);
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | (c >> 6)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | (c >> 12)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | (c >> 18)); *p++ = (char)(0x80 | ((c >> 12) & 0x3F)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16; the caller frees the result. */
static WCHAR *u2w(const char *s)
{
    if (!s) return NULL;
    size_t n = strlen(s);
    WCHAR *out = malloc((n + 1) * sizeof(WCHAR)), *p = out;
    const unsigned char *u = (const unsigned char *)s;
    while (*u) {
        uint32_t c;
        if (*u < 0x80) c = *u++;
        else if ((*u & 0xE0) == 0xC0) { c = ((u[0] & 0x1F) << 6) | (u[1] & 0x3F); u += 2; }
        else if ((*u & 0xF0) == 0xE0) { c = ((u[0] & 0x0F) << 12) | ((u[1] & 0x3F) << 6) | (u[2] & 0x3F); u += 3; }
        else { c = ((u[0] & 0x07) << 18) | ((u[1] & 0x3F) << 12) | ((u[2] & 0x3F) << 6) | (u[3] & 0x3F); u += 4; }
        if (c >= 0x10000) { c -= 0x10000; *p++ = (WCHAR)(0xD800 + (c >> 10)); *p++ = (WCHAR)(0xDC00 + (c & 0x3FF)); }
        else *p++ = (WCHAR)c;
    }
    *p = 0;
    return out;
}

/* A Windows path as this host sees it: the long-path prefix \\?\ is dropped. */
static char *host_path_u(const char *path)
{
    if (!path) return NULL;
    if (strncmp(path, "\\\\?\\", 4) == 0) path += 4;
    return strdup(path);
}

static char *host_path(const WCHAR *path)
{
    char *u = w2u(path);
    char *p = host_path_u(u);
    free(u);
    return p;
}

static char *fd_path(int fd)
{
    char link[64], buf[PATH_MAX];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t n = readlink(link, buf, sizeof buf - 1);
    if (n < 0) return NULL;
    buf[n] = 0;
    return strdup(buf);
}

static char *parent_of(const char *path)
{
    char *p = strdup(path);
    char *slash = strrchr(p, '/');
    if (slash == p) slash[1] = 0;
    else if (slash) *slash = 0;
    return p;
}

/* user.cf.* extended attributes */
static int xa_get_flag(const char *path, const char *name)
{
    char v[4];
    ssize_t n = getxattr(path, name, v, sizeof v);
    return n > 0 && v[0] == '1';
}

static int xa_has(const char *path, const char *name)
{
    return getxattr(path, name, NULL, 0) >= 0;
}

static int xa_set_flag(const char *path, const char *name, int on)
{
    return setxattr(path, name, on ? "1" : "0", 1, 0);
}

#define XA_PLACEHOLDER "user.cf.placeholder"
#define XA_IDENTITY "user.cf.identity"
#define XA_INSYNC "user.cf.insync"
#define XA_HYDRATED "user.cf.hydrated"
#define XA_POPULATED "user.cf.populated"
#define XA_PIN "user.cf.pin"
#define XA_SYNCROOT "user.cf.syncroot"

static int is_placeholder(const char *path)
{
    return xa_has(path, XA_PLACEHOLDER) || xa_has(path, XA_SYNCROOT);
}

#define XA_SYNCED "user.cf.synced"
#define XA_IDENTITY_LENGTH "user.cf.identitylength"
#define MAX_IDENTITY 4096

/* Stores an identity blob. An extended attribute holds less than a block, so the blob's trailing
   zeros are dropped and its length is kept beside it. */
static int put_identity(const char *path, const void *identity, uint32_t length)
{
    const uint8_t *bytes = identity;
    uint32_t kept = length;
    char text[16];
    if (length > MAX_IDENTITY) { errno = EINVAL; return -1; }
    while (kept && !bytes[kept - 1]) kept--;
    snprintf(text, sizeof text, "%u", length);
    if (setxattr(path, XA_IDENTITY, kept ? identity : "", kept, 0) != 0) return -1;
    return setxattr(path, XA_IDENTITY_LENGTH, text, strlen(text), 0);
}

/* Reads an identity blob into buffer (MAX_IDENTITY bytes); returns its length, 0 for none. */
static uint32_t get_identity(const char *path, uint8_t *buffer)
{
    char text[16] = {0};
    ssize_t n = getxattr(path, XA_IDENTITY, buffer, MAX_IDENTITY);
    if (n < 0) return 0;
    uint32_t length = getxattr(path, XA_IDENTITY_LENGTH, text, sizeof text - 1) > 0 ? (uint32_t)atoi(text) : (uint32_t)n;
    if (length > MAX_IDENTITY) length = MAX_IDENTITY;
    if ((uint32_t)n < length) memset(buffer + n, 0, length - n);
    return length;
}

/* The size and write time a file had when it was marked in sync. */
static void file_stamp(const char *path, char *stamp, size_t size)
{
    struct stat st;
    stamp[0] = 0;
    if (stat(path, &st) == 0 && !S_ISDIR(st.st_mode))
        snprintf(stamp, size, "%lld.%09ld:%lld", (long long)st.st_mtim.tv_sec, st.st_mtim.tv_nsec, (long long)st.st_size);
}

/* Sets the in-sync state; a file marked in sync remembers its stamp. */
static int mark_in_sync(const char *path, int on)
{
    char stamp[96];
    file_stamp(path, stamp, sizeof stamp);
    if (on) setxattr(path, XA_SYNCED, stamp, strlen(stamp), 0);
    return xa_set_flag(path, XA_INSYNC, on);
}

/* A file written since it was marked in sync is no longer in sync, as on Windows. */
static int is_in_sync(const char *path)
{
    if (!xa_get_flag(path, XA_INSYNC)) return 0;
    char stamp[96], kept[96] = {0};
    file_stamp(path, stamp, sizeof stamp);
    if (!stamp[0]) return 1;
    ssize_t n = getxattr(path, XA_SYNCED, kept, sizeof kept - 1);
    return n >= 0 && !strcmp(stamp, kept);
}

static struct timespec timespec_from_filetime(int64_t ft)
{
    struct timespec ts;
    int64_t t = ft - 116444736000000000LL;
    ts.tv_sec = t / 10000000LL;
    ts.tv_nsec = (t % 10000000LL) * 100;
    return ts;
}

/* ---------------------------------------------------------------- connections and requests */

typedef struct connection {
    int64_t key;
    char *root;
    CF_CALLBACK callbacks[CB_COUNT];
    void *context;
    uint32_t flags;
    struct connection *next;
} connection;

typedef struct request {
    int64_t transferKey;
    int64_t requestKey;
    int64_t connectionKey;
    int type;
    char *path;
    int64_t offset, length, transferred, total;
    int done;
    uint32_t status;
    struct request *next;
} request;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static connection *connections;
static request *requests;
static int64_t next_key = 1;

static int timeout_ms(void)
{
    const char *v = getenv("WIN32STUB_TIMEOUT_MS");
    int ms = v ? atoi(v) : 0;
    return ms > 0 ? ms : 60000;
}

/* The connection whose root holds path; lock held. */
static connection *connection_for(const char *path)
{
    connection *best = NULL;
    for (connection *c = connections; c; c = c->next) {
        size_t n = strlen(c->root);
        if (strncmp(path, c->root, n) == 0 && (path[n] == 0 || path[n] == '/' || c->root[n - 1] == '/'))
            if (!best || strlen(best->root) < n) best = c;
    }
    return best;
}

static request *request_for(int64_t transferKey)
{
    for (request *r = requests; r; r = r->next)
        if (r->transferKey == transferKey) return r;
    return NULL;
}

static void request_remove(request *gone)
{
    for (request **r = &requests; *r; r = &(*r)->next)
        if (*r == gone) { *r = gone->next; free(gone->path); free(gone); return; }
}

/* Raises one callback for path and waits, if asked, until the provider completes it. Returns an
   NTSTATUS: the provider's completion status, or STATUS_TIMEOUT-like failure. */
#define STATUS_CLOUD_FILE_REQUEST_TIMEOUT 0xC000CF1Fu
#define STATUS_CLOUD_FILE_PROVIDER_NOT_RUNNING 0xC000CF01u
#define STATUS_NOT_A_CLOUD_FILE 0xC000CF07u

static uint32_t raise_callback(int type, const char *path, CF_CALLBACK_PARAMETERS *params, int wait, int64_t offset, int64_t length, int64_t total)
{
    pthread_mutex_lock(&lock);
    connection *c = connection_for(path);
    if (!c || !c->callbacks[type]) {
        pthread_mutex_unlock(&lock);
        return c ? 0 : STATUS_CLOUD_FILE_PROVIDER_NOT_RUNNING;
    }
    CF_CALLBACK callback = c->callbacks[type];
    request *r = calloc(1, sizeof *r);
    r->transferKey = next_key++;
    r->requestKey = next_key++;
    r->connectionKey = c->key;
    r->type = type;
    r->path = strdup(path);
    r->offset = offset;
    r->length = length;
    r->total = total;
    r->next = requests;
    requests = r;

    CF_CALLBACK_INFO info;
    memset(&info, 0, sizeof info);
    info.StructSize = sizeof info;
    info.ConnectionKey.Internal = c->key;
    info.CallbackContext = c->context;
    struct stat st, rootst;
    memset(&st, 0, sizeof st);
    stat(path, &st);
    stat(c->root, &rootst);
    char guid[64];
    snprintf(guid, sizeof guid, "\\\\?\\Volume{%016llx}\\", (unsigned long long)st.st_dev);
    WCHAR *volumeGuid = u2w(guid), *volumeDos = u2w(""), *normalized = u2w(path);
    info.VolumeGuidName = volumeGuid;
    info.VolumeDosName = volumeDos;
    info.VolumeSerialNumber = (uint32_t)st.st_dev;
    info.SyncRootFileId = (int64_t)rootst.st_ino;
    info.FileId = (int64_t)st.st_ino;
    info.FileSize = S_ISDIR(st.st_mode) ? 0 : (int64_t)st.st_size;
    uint8_t identity[MAX_IDENTITY];
    uint32_t identityLength = get_identity(path, identity);
    info.FileIdentity = identityLength ? identity : NULL;
    info.FileIdentityLength = identityLength;
    info.NormalizedPath = (c->flags & CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH) ? normalized : NULL;
    info.TransferKey = r->transferKey;
    info.RequestKey = r->requestKey;
    CF_PROCESS_INFO process;
    WCHAR *image = NULL;
    if (c->flags & CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO) {
        memset(&process, 0, sizeof process);
        process.StructSize = sizeof process;
        process.ProcessId = (uint32_t)getpid();
        char buf[PATH_MAX];
        ssize_t n = readlink("/proc/self/exe", buf, sizeof buf - 1);
        buf[n > 0 ? n : 0] = 0;
        image = u2w(buf);
        process.ImageFileName = image;
        info.ProcessInfo = &process;
    }
    int64_t transferKey = r->transferKey;
    pthread_mutex_unlock(&lock);

    callback(&info, params);

    free(volumeGuid);
    free(volumeDos);
    free(normalized);
    free(image);

    pthread_mutex_lock(&lock);
    uint32_t status = 0;
    r = request_for(transferKey);
    if (wait && r) {
        struct timespec deadline;
        clock_gettime(CLOCK_REALTIME, &deadline);
        int ms = timeout_ms();
        deadline.tv_sec += ms / 1000;
        deadline.tv_nsec += (long)(ms % 1000) * 1000000L;
        if (deadline.tv_nsec >= 1000000000L) { deadline.tv_sec++; deadline.tv_nsec -= 1000000000L; }
        while ((r = request_for(transferKey)) && !r->done)
            if (pthread_cond_timedwait(&changed, &lock, &deadline) == ETIMEDOUT) break;
        r = request_for(transferKey);
        status = (r && r->done) ? r->status : STATUS_CLOUD_FILE_REQUEST_TIMEOUT;
    }
    if (r) request_remove(r);
    pthread_mutex_unlock(&lock);
    return status;
}

/* ---------------------------------------------------------------- kernel32 */

static HANDLE open_file(const char *path, uint32_t access, uint32_t share, uint32_t disposition, uint32_t flags)
{
    (void)share;
    if (!path) { set_error(ERROR_INVALID_PARAMETER); return INVALID_HANDLE_VALUE; }
    struct stat st;
    int exists = stat(path, &st) == 0;
    if (exists && S_ISDIR(st.st_mode) && !(flags & FILE_FLAG_BACKUP_SEMANTICS)) { set_error(ERROR_ACCESS_DENIED); return INVALID_HANDLE_VALUE; }
    int write = (access & (GENERIC_WRITE | FILE_WRITE_DATA | FILE_APPEND_DATA)) != 0;
    int oflags = (exists && S_ISDIR(st.st_mode)) ? O_RDONLY | O_DIRECTORY : (write ? O_RDWR : O_RDONLY);
    switch (disposition) {
    case 1: oflags |= O_CREAT | O_EXCL; break;            /* CREATE_NEW */
    case 2: oflags |= O_CREAT | O_TRUNC; break;           /* CREATE_ALWAYS */
    case 3: break;                                        /* OPEN_EXISTING */
    case 4: oflags |= O_CREAT; break;                     /* OPEN_ALWAYS */
    case 5: oflags |= O_TRUNC; break;                     /* TRUNCATE_EXISTING */
    default: set_error(ERROR_INVALID_PARAMETER); return INVALID_HANDLE_VALUE;
    }
    if ((oflags & (O_CREAT | O_TRUNC)) && !(oflags & O_DIRECTORY) && !write) oflags = (oflags & ~O_ACCMODE) | O_RDWR;
    int fd = open(path, oflags | O_CLOEXEC, 0666);
    if (fd < 0) {
        uint32_t e = win32_from_errno(errno);
        if (e == ERROR_FILE_NOT_FOUND) {
            char *parent = parent_of(path);
            struct stat pst;
            if (stat(parent, &pst) != 0) e = ERROR_PATH_NOT_FOUND;
            free(parent);
        }
        set_error(e);
        return INVALID_HANDLE_VALUE;
    }
    set_error((exists && (disposition == 2 || disposition == 4)) ? ERROR_ALREADY_EXISTS : 0);
    return (HANDLE)fd;
}

/* CreateFile as a CharSet.Auto declaration reaches it here: under its plain name, since the runtime
   adds no A or W suffix off Windows, with the string in UTF-8, this host's character set. */
EXPORT HANDLE CreateFile(const char *fileName, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, HANDLE templateFile)
{
    (void)security; (void)templateFile;
    char *path = host_path_u(fileName);
    HANDLE h = open_file(path, access, share, disposition, flags);
    int e = errno;
    free(path);
    errno = e;
    return h;
}

#define FileIdInfoClass 18

EXPORT BOOL GetFileInformationByHandleEx(HANDLE h, int infoClass, void *buffer, uint32_t size)
{
    struct stat st;
    if (fstat((int)h, &st) != 0) { set_error(ERROR_INVALID_HANDLE); return 0; }
    if (infoClass != FileIdInfoClass) { set_error(ERROR_INVALID_PARAMETER); return 0; }
    if (size < 24) { set_error(ERROR_BAD_LENGTH); return 0; }
    uint8_t *p = buffer;
    uint64_t serial = (uint64_t)st.st_dev, id = (uint64_t)st.st_ino;
    memset(p, 0, 24);
    memcpy(p, &serial, 8);
    memcpy(p + 8, &id, 8);
    set_error(0);
    return 1;
}

/* Finds the item with inode id on dev below dir; returns its path or NULL. */
static char *find_inode(const char *dir, dev_t dev, ino_t id, int depth)
{
    struct stat st;
    if (lstat(dir, &st) != 0 || st.st_dev != dev) return NULL;
    if (st.st_ino == id) return strdup(dir);
    if (!S_ISDIR(st.st_mode) || depth > 64) return NULL;
    DIR *d = opendir(dir);
    if (!d) return NULL;
    char *found = NULL;
    struct dirent *e;
    while (!found && (e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char child[PATH_MAX];
        snprintf(child, sizeof child, "%s/%s", strcmp(dir, "/") ? dir : "", e->d_name);
        found = find_inode(child, dev, id, depth + 1);
    }
    closedir(d);
    return found;
}

typedef struct { uint32_t dwSize; int Type; union { int64_t FileId; uint8_t ObjectId[16]; uint8_t ExtendedFileId[16]; }; } FILE_ID_DESCRIPTOR;

EXPORT HANDLE OpenFileById(HANDLE volumeHint, const FILE_ID_DESCRIPTOR *fileId, uint32_t access, uint32_t share, void *security, uint32_t flags)
{
    (void)security;
    struct stat st;
    char *hint = fd_path((int)volumeHint);
    if (!hint || stat(hint, &st) != 0 || !fileId || fileId->Type != 0) { free(hint); set_error(ERROR_INVALID_PARAMETER); return INVALID_HANDLE_VALUE; }
    /* The volume is searched from the sync root that holds the hint, or else from the hint's folder. */
    pthread_mutex_lock(&lock);
    connection *c = connection_for(hint);
    char *start = c ? strdup(c->root) : (S_ISDIR(st.st_mode) ? strdup(hint) : parent_of(hint));
    pthread_mutex_unlock(&lock);
    char *path = find_inode(start, st.st_dev, (ino_t)fileId->FileId, 0);
    free(start);
    free(hint);
    if (!path) { set_error(ERROR_FILE_NOT_FOUND); return INVALID_HANDLE_VALUE; }
    HANDLE h = open_file(path, access, share, 3, flags | FILE_FLAG_BACKUP_SEMANTICS);
    int e = errno;
    free(path);
    errno = e;
    return h;
}

EXPORT uint32_t GetFinalPathNameByHandleW(HANDLE h, WCHAR *buffer, uint32_t size, uint32_t flags)
{
    (void)flags;
    char *path = fd_path((int)h);
    if (!path) { set_error(ERROR_INVALID_HANDLE); return 0; }
    char *full = malloc(strlen(path) + 5);
    sprintf(full, "\\\\?\\%s", path);
    WCHAR *w = u2w(full);
    uint32_t n = (uint32_t)wlen(w);
    free(path);
    free(full);
    if (!buffer || size <= n) { free(w); set_error(ERROR_NOT_ENOUGH_MEMORY); return n + 1; }
    memcpy(buffer, w, (n + 1) * sizeof(WCHAR));
    free(w);
    set_error(0);
    return n;
}

EXPORT BOOL DeleteFileW(const WCHAR *fileName)
{
    char *path = host_path(fileName);
    struct stat st;
    int ok = 0;
    if (stat(path, &st) != 0) set_error(win32_from_errno(errno));
    else if (S_ISDIR(st.st_mode)) set_error(ERROR_ACCESS_DENIED);
    else if (unlink(path) != 0) set_error(win32_from_errno(errno));
    else { ok = 1; set_error(0); }
    free(path);
    return ok;
}

EXPORT uint32_t GetFileAttributesW(const WCHAR *fileName)
{
    char *path = host_path(fileName);
    struct stat st;
    if (stat(path, &st) != 0) { set_error(win32_from_errno(errno)); free(path); return INVALID_FILE_ATTRIBUTES; }
    uint32_t a = 0;
    if (S_ISDIR(st.st_mode)) a |= FILE_ATTRIBUTE_DIRECTORY;
    if (!(st.st_mode & 0222)) a |= FILE_ATTRIBUTE_READONLY;
    const char *name = strrchr(path, '/');
    if (name && name[1] == '.') a |= FILE_ATTRIBUTE_HIDDEN;
    if (is_placeholder(path)) {
        a |= FILE_ATTRIBUTE_REPARSE_POINT;
        if (!S_ISDIR(st.st_mode) && xa_has(path, XA_HYDRATED) && !xa_get_flag(path, XA_HYDRATED))
            a |= FILE_ATTRIBUTE_OFFLINE | FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS;
        char pin[16] = {0};
        if (getxattr(path, XA_PIN, pin, sizeof pin - 1) > 0)
            a |= !strcmp(pin, "pinned") ? FILE_ATTRIBUTE_PINNED : !strcmp(pin, "unpinned") ? FILE_ATTRIBUTE_UNPINNED : 0;
    }
    if (!a) a = S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_ARCHIVE;
    free(path);
    set_error(0);
    return a;
}

/* Alternate data streams: "file:name" siblings. */
typedef struct { int64_t StreamSize; WCHAR cStreamName[260 + 36]; } WIN32_FIND_STREAM_DATA;

typedef struct { char **names; int64_t *sizes; int count, next; } stream_search;

static void stream_fill(stream_search *s, WIN32_FIND_STREAM_DATA *data)
{
    memset(data, 0, sizeof *data);
    data->StreamSize = s->sizes[s->next];
    char name[600];
    snprintf(name, sizeof name, ":%s:$DATA", s->names[s->next]);
    WCHAR *w = u2w(name);
    size_t n = wlen(w);
    if (n > 260 + 35) n = 260 + 35;
    memcpy(data->cStreamName, w, n * sizeof(WCHAR));
    free(w);
    s->next++;
}

EXPORT HANDLE FindFirstStreamW(const WCHAR *fileName, int level, WIN32_FIND_STREAM_DATA *data, uint32_t flags)
{
    (void)flags;
    if (level != 0) { set_error(ERROR_INVALID_PARAMETER); return INVALID_HANDLE_VALUE; }
    char *path = host_path(fileName);
    struct stat st;
    if (stat(path, &st) != 0) { set_error(win32_from_errno(errno)); free(path); return INVALID_HANDLE_VALUE; }
    stream_search *s = calloc(1, sizeof *s);
    if (!S_ISDIR(st.st_mode)) {
        s->names = realloc(s->names, sizeof(char *) * (s->count + 1));
        s->sizes = realloc(s->sizes, sizeof(int64_t) * (s->count + 1));
        s->names[s->count] = strdup("");
        s->sizes[s->count++] = st.st_size;
    }
    char *dir = parent_of(path);
    const char *base = strrchr(path, '/');
    base = base ? base + 1 : path;
    size_t bn = strlen(base);
    DIR *d = opendir(dir);
    struct dirent *e;
    while (d && (e = readdir(d))) {
        if (strncmp(e->d_name, base, bn) == 0 && e->d_name[bn] == ':' && e->d_name[bn + 1]) {
            char child[PATH_MAX];
            struct stat cst;
            snprintf(child, sizeof child, "%s/%s", dir, e->d_name);
            if (stat(child, &cst) != 0) continue;
            s->names = realloc(s->names, sizeof(char *) * (s->count + 1));
            s->sizes = realloc(s->sizes, sizeof(int64_t) * (s->count + 1));
            s->names[s->count] = strdup(e->d_name + bn + 1);
            s->sizes[s->count++] = cst.st_size;
        }
    }
    if (d) closedir(d);
    free(dir);
    free(path);
    if (s->count == 0) { free(s); set_error(ERROR_HANDLE_EOF); return INVALID_HANDLE_VALUE; }
    stream_fill(s, data);
    set_error(0);
    return (HANDLE)s;
}

EXPORT BOOL FindNextStreamW(HANDLE h, WIN32_FIND_STREAM_DATA *data)
{
    stream_search *s = (stream_search *)h;
    if (!s || h == INVALID_HANDLE_VALUE) { set_error(ERROR_INVALID_HANDLE); return 0; }
    if (s->next >= s->count) { set_error(ERROR_HANDLE_EOF); return 0; }
    stream_fill(s, data);
    set_error(0);
    return 1;
}

EXPORT BOOL FindClose(HANDLE h)
{
    stream_search *s = (stream_search *)h;
    if (!s || h == INVALID_HANDLE_VALUE) { set_error(ERROR_INVALID_HANDLE); return 0; }
    for (int i = 0; i < s->count; i++) free(s->names[i]);
    free(s->names);
    free(s->sizes);
    free(s);
    return 1;
}

/* ---------------------------------------------------------------- cldapi */

/* Registers path as a sync root; the application's part, done before connecting. */
EXPORT HRESULT CfRegisterSyncRoot(const WCHAR *syncRootPath, const void *registration, const void *policies, uint32_t flags)
{
    (void)registration; (void)policies; (void)flags;
    char *path = host_path(syncRootPath);
    struct stat st;
    HRESULT hr = S_OK;
    if (stat(path, &st) != 0) hr = HRESULT_FROM_WIN32(win32_from_errno(errno));
    else if (!S_ISDIR(st.st_mode)) hr = HRESULT_FROM_WIN32(ERROR_INVALID_PARAMETER);
    else if (xa_set_flag(path, XA_SYNCROOT, 1) != 0) hr = HRESULT_FROM_WIN32(win32_from_errno(errno));
    free(path);
    return hr;
}

EXPORT HRESULT CfConnectSyncRoot(const WCHAR *syncRootPath, const CF_CALLBACK_REGISTRATION *table, void *context, uint32_t flags, CF_CONNECTION_KEY *key)
{
    char *path = host_path(syncRootPath);
    struct stat st;
    if (stat(path, &st) != 0) { HRESULT hr = HRESULT_FROM_WIN32(win32_from_errno(errno)); free(path); return hr; }
    if (!xa_has(path, XA_SYNCROOT)) { free(path); return HRESULT_FROM_WIN32(ERROR_NOT_A_CLOUD_SYNC_ROOT); }
    if (!table || !key) { free(path); return E_INVALIDARG; }
    pthread_mutex_lock(&lock);
    for (connection *c = connections; c; c = c->next)
        if (!strcmp(c->root, path)) { pthread_mutex_unlock(&lock); free(path); return HRESULT_FROM_WIN32(ERROR_CLOUD_FILE_ALREADY_CONNECTED); }
    connection *c = calloc(1, sizeof *c);
    c->key = next_key++;
    c->root = path;
    c->context = context;
    c->flags = flags;
    for (const CF_CALLBACK_REGISTRATION *r = table; r->Type != CB_NONE; r++) {
        if (r->Type >= CB_COUNT) { pthread_mutex_unlock(&lock); free(c->root); free(c); return E_INVALIDARG; }
        c->callbacks[r->Type] = r->Callback;
    }
    c->next = connections;
    connections = c;
    key->Internal = c->key;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

EXPORT HRESULT CfDisconnectSyncRoot(CF_CONNECTION_KEY key)
{
    pthread_mutex_lock(&lock);
    for (connection **c = &connections; *c; c = &(*c)->next)
        if ((*c)->key == key.Internal) {
            connection *gone = *c;
            *c = gone->next;
            /* Requests still pending on this connection end as cancelled by the provider. */
            for (request *r = requests; r; r = r->next)
                if (r->connectionKey == gone->key && !r->done) { r->done = 1; r->status = 0xC000CF1Bu; }
            pthread_cond_broadcast(&changed);
            pthread_mutex_unlock(&lock);
            free(gone->root);
            free(gone);
            return S_OK;
        }
    pthread_mutex_unlock(&lock);
    return E_INVALIDARG;
}

static int set_identity(const char *path, const void *identity, uint32_t length)
{
    if (identity && length) return put_identity(path, identity, length);
    return xa_has(path, XA_IDENTITY) ? 0 : put_identity(path, "", 0);
}

static void apply_times(const char *path, const FILE_BASIC_INFO *info)
{
    struct timespec times[2];
    times[0] = info->LastAccessTime ? timespec_from_filetime(info->LastAccessTime) : (struct timespec){ 0, UTIME_OMIT };
    times[1] = info->LastWriteTime ? timespec_from_filetime(info->LastWriteTime) : (struct timespec){ 0, UTIME_OMIT };
    utimensat(AT_FDCWD, path, times, 0);
}

static void apply_attributes(const char *path, uint32_t attributes)
{
    struct stat st;
    if (stat(path, &st) != 0) return;
    mode_t mode = (attributes & FILE_ATTRIBUTE_READONLY) ? (st.st_mode & ~0222) : (st.st_mode | 0200);
    if (mode != st.st_mode) chmod(path, mode);
    if (attributes & FILE_ATTRIBUTE_PINNED) setxattr(path, XA_PIN, "pinned", 6, 0);
    else if (attributes & FILE_ATTRIBUTE_UNPINNED) setxattr(path, XA_PIN, "unpinned", 8, 0);
}

/* Creates one placeholder below base; returns an HRESULT. */
static HRESULT create_placeholder(const char *base, CF_PLACEHOLDER_CREATE_INFO *entry)
{
    char *name = w2u(entry->RelativeFileName);
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/%s", base, name);
    free(name);
    const CF_FS_METADATA *m = &entry->FsMetadata;
    int dir = (m->BasicInfo.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0;
    if (dir) {
        if (mkdir(path, 0777) != 0) return HRESULT_FROM_WIN32(win32_from_errno(errno));
        xa_set_flag(path, XA_POPULATED, (entry->Flags & CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION) != 0);
    } else {
        int fd = open(path, O_CREAT | O_EXCL | O_WRONLY | O_CLOEXEC, 0666);
        if (fd < 0) return HRESULT_FROM_WIN32(win32_from_errno(errno));
        int failed = ftruncate(fd, m->FileSize) != 0;
        close(fd);
        if (failed) return HRESULT_FROM_WIN32(win32_from_errno(errno));
        xa_set_flag(path, XA_HYDRATED, m->FileSize == 0);
    }
    xa_set_flag(path, XA_PLACEHOLDER, 1);
    if (set_identity(path, entry->FileIdentity, entry->FileIdentityLength) != 0) return HRESULT_FROM_WIN32(win32_from_errno(errno));
    apply_attributes(path, m->BasicInfo.FileAttributes);
    apply_times(path, &m->BasicInfo);
    mark_in_sync(path, (entry->Flags & CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC) != 0);
    struct stat st;
    stat(path, &st);
    entry->CreateUsn = (int64_t)st.st_ino;
    return S_OK;
}

EXPORT HRESULT CfCreatePlaceholders(const WCHAR *baseDirectoryPath, CF_PLACEHOLDER_CREATE_INFO *array, uint32_t count, uint32_t flags, uint32_t *processed)
{
    (void)flags;
    char *base = host_path(baseDirectoryPath);
    struct stat st;
    if (!base || stat(base, &st) != 0 || !S_ISDIR(st.st_mode)) { free(base); return HRESULT_FROM_WIN32(ERROR_PATH_NOT_FOUND); }
    HRESULT first = S_OK;
    uint32_t done = 0;
    for (uint32_t i = 0; i < count; i++) {
        array[i].Result = create_placeholder(base, &array[i]);
        if (array[i].Result == S_OK) done++;
        else if (first == S_OK) first = array[i].Result;
    }
    if (processed) *processed = done;
    free(base);
    return first;
}

static HRESULT path_of_handle(HANDLE h, char **path)
{
    *path = fd_path((int)h);
    return *path ? S_OK : HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
}

static uint32_t pin_state(const char *path)
{
    char pin[16] = {0};
    if (getxattr(path, XA_PIN, pin, sizeof pin - 1) <= 0) return 0;   /* CF_PIN_STATE_UNSPECIFIED */
    return !strcmp(pin, "pinned") ? 1 : !strcmp(pin, "unpinned") ? 2 : 0;
}

EXPORT HRESULT CfGetPlaceholderInfo(HANDLE h, int infoClass, void *buffer, uint32_t length, uint32_t *returned)
{
    char *path;
    HRESULT hr = path_of_handle(h, &path);
    if (hr != S_OK) return hr;
    if (!is_placeholder(path)) { free(path); return HRESULT_FROM_WIN32(ERROR_NOT_A_CLOUD_FILE); }
    struct stat st;
    stat(path, &st);
    uint8_t identity[MAX_IDENTITY];
    uint32_t identityLength = get_identity(path, identity);
    int64_t rootId = 0;
    pthread_mutex_lock(&lock);
    connection *c = connection_for(path);
    struct stat rst;
    if (c && stat(c->root, &rst) == 0) rootId = (int64_t)rst.st_ino;
    pthread_mutex_unlock(&lock);

    uint8_t full[sizeof(CF_PLACEHOLDER_STANDARD_INFO) + MAX_IDENTITY];
    size_t fixed, size;
    memset(full, 0, sizeof full);
    if (infoClass == 1) {
        CF_PLACEHOLDER_STANDARD_INFO *info = (CF_PLACEHOLDER_STANDARD_INFO *)full;
        int hydrated = S_ISDIR(st.st_mode) || !xa_has(path, XA_HYDRATED) || xa_get_flag(path, XA_HYDRATED);
        info->OnDiskDataSize = hydrated && !S_ISDIR(st.st_mode) ? (int64_t)st.st_size : 0;
        int inSync = is_in_sync(path);
        info->ValidatedDataSize = inSync ? info->OnDiskDataSize : 0;
        info->ModifiedDataSize = inSync ? 0 : info->OnDiskDataSize;
        info->PinState = pin_state(path);
        info->InSyncState = inSync;
        info->FileId = (int64_t)st.st_ino;
        info->SyncRootFileId = rootId;
        info->FileIdentityLength = identityLength;
        fixed = offsetof(CF_PLACEHOLDER_STANDARD_INFO, FileIdentity);
    } else if (infoClass == 0) {
        CF_PLACEHOLDER_BASIC_INFO *info = (CF_PLACEHOLDER_BASIC_INFO *)full;
        info->PinState = pin_state(path);
        info->InSyncState = is_in_sync(path);
        info->FileId = (int64_t)st.st_ino;
        info->SyncRootFileId = rootId;
        info->FileIdentityLength = identityLength;
        fixed = offsetof(CF_PLACEHOLDER_BASIC_INFO, FileIdentity);
    } else {
        free(path);
        return E_INVALIDARG;
    }
    memcpy(full + fixed, identity, identityLength);
    size = fixed + identityLength;
    free(path);
    uint32_t copied = (uint32_t)(size < length ? size : length);
    if (buffer) memcpy(buffer, full, copied);
    if (returned) *returned = copied;
    return size <= length ? S_OK : HRESULT_FROM_WIN32(ERROR_MORE_DATA);
}

static HRESULT hydrate(const char *path, int64_t offset, int64_t length)
{
    struct stat st;
    if (stat(path, &st) != 0) return HRESULT_FROM_WIN32(win32_from_errno(errno));
    if (!is_placeholder(path)) return HRESULT_FROM_WIN32(ERROR_NOT_A_CLOUD_FILE);
    if (S_ISDIR(st.st_mode) || !xa_has(path, XA_HYDRATED) || xa_get_flag(path, XA_HYDRATED)) return S_OK;
    if (length < 0 || offset + length > st.st_size) length = st.st_size - offset;
    CF_CALLBACK_PARAMETERS params = { .ParamSize = sizeof params };
    params.FetchData.RequiredFileOffset = offset;
    params.FetchData.RequiredLength = length;
    params.FetchData.OptionalFileOffset = 0;
    params.FetchData.OptionalLength = st.st_size;
    uint32_t status = raise_callback(CB_FETCH_DATA, path, &params, 1, offset, length, st.st_size);
    return status ? HRESULT_FROM_NT(status) : S_OK;
}

EXPORT HRESULT CfHydratePlaceholder(HANDLE h, int64_t offset, int64_t length, uint32_t flags, void *overlapped)
{
    (void)flags; (void)overlapped;
    char *path;
    HRESULT hr = path_of_handle(h, &path);
    if (hr != S_OK) return hr;
    hr = hydrate(path, offset, length);
    free(path);
    return hr;
}

typedef struct { int64_t StartingOffset, Length; } CF_FILE_RANGE;

EXPORT HRESULT CfUpdatePlaceholder(HANDLE h, const CF_FS_METADATA *metadata, const void *identity, uint32_t identityLength,
                                   const CF_FILE_RANGE *ranges, uint32_t rangeCount, uint32_t flags, int64_t *usn, void *overlapped)
{
    (void)overlapped;
    char *path;
    HRESULT hr = path_of_handle(h, &path);
    if (hr != S_OK) return hr;
    struct stat st;
    stat(path, &st);
    if (!is_placeholder(path)) { free(path); return HRESULT_FROM_WIN32(ERROR_NOT_A_CLOUD_FILE); }
    int dir = S_ISDIR(st.st_mode);
    int wasInSync = is_in_sync(path);
    if ((flags & CF_UPDATE_FLAG_DEHYDRATE) && !dir && !wasInSync && !(flags & CF_UPDATE_FLAG_MARK_IN_SYNC)) {
        free(path);
        return HRESULT_FROM_WIN32(ERROR_CLOUD_FILE_NOT_IN_SYNC);
    }
    if (metadata) {
        if (!dir && metadata->FileSize != st.st_size && ftruncate((int)h, metadata->FileSize) != 0) {
            hr = HRESULT_FROM_WIN32(win32_from_errno(errno));
            free(path);
            return hr;
        }
        apply_attributes(path, metadata->BasicInfo.FileAttributes);
        apply_times(path, &metadata->BasicInfo);
    }
    if ((flags & CF_UPDATE_FLAG_REMOVE_FILE_IDENTITY ? put_identity(path, "", 0) : identity && identityLength ? put_identity(path, identity, identityLength) : 0) != 0) {
        hr = HRESULT_FROM_WIN32(win32_from_errno(errno));
        free(path);
        return hr;
    }
    if (!dir && ((flags & CF_UPDATE_FLAG_DEHYDRATE) || rangeCount)) {
        /* Dropped data reads back as zeros until it is fetched again. */
        stat(path, &st);
        int fd = open(path, O_WRONLY | O_CLOEXEC);
        if (fd >= 0) {
            if (rangeCount && ranges) {
                for (uint32_t i = 0; i < rangeCount; i++)
                    fallocate(fd, FALLOC_FL_PUNCH_HOLE | FALLOC_FL_KEEP_SIZE, ranges[i].StartingOffset,
                              ranges[i].Length > 0 ? ranges[i].Length : st.st_size - ranges[i].StartingOffset);
            } else if (ftruncate(fd, 0) != 0 || ftruncate(fd, st.st_size) != 0) {
                close(fd);
                free(path);
                return HRESULT_FROM_WIN32(win32_from_errno(errno));
            }
            close(fd);
        }
        xa_set_flag(path, XA_HYDRATED, 0);
    }
    if (flags & CF_UPDATE_FLAG_MARK_IN_SYNC) mark_in_sync(path, 1);
    else if (flags & CF_UPDATE_FLAG_CLEAR_IN_SYNC) mark_in_sync(path, 0);
    else if (wasInSync) mark_in_sync(path, 1);
    if (dir && (flags & CF_UPDATE_FLAG_ENABLE_ON_DEMAND_POPULATION)) xa_set_flag(path, XA_POPULATED, 0);
    if (dir && (flags & CF_UPDATE_FLAG_DISABLE_ON_DEMAND_POPULATION)) xa_set_flag(path, XA_POPULATED, 1);
    if (usn) *usn = (int64_t)st.st_ino;
    free(path);
    return S_OK;
}

EXPORT HRESULT CfReportProviderProgress(CF_CONNECTION_KEY key, int64_t transferKey, int64_t total, int64_t completed)
{
    pthread_mutex_lock(&lock);
    request *r = request_for(transferKey);
    HRESULT hr = (r && r->connectionKey == key.Internal && completed <= total) ? S_OK : E_INVALIDARG;
    pthread_mutex_unlock(&lock);
    return hr;
}

static void complete(request *r, uint32_t status)
{
    r->done = 1;
    r->status = status;
    pthread_cond_broadcast(&changed);
}

EXPORT HRESULT CfExecute(const CF_OPERATION_INFO *info, CF_OPERATION_PARAMETERS *params)
{
    if (!info || !params) return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    request *r = request_for(info->TransferKey);
    if (!r || r->connectionKey != info->ConnectionKey.Internal || r->done) {
        pthread_mutex_unlock(&lock);
        return HRESULT_FROM_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST);
    }
    char *path = strdup(r->path);
    int type = r->type;
    pthread_mutex_unlock(&lock);

    HRESULT hr = S_OK;
    uint32_t status = 0;
    int finished = 0;
    switch (info->Type) {
    case OP_TRANSFER_DATA: {
        if (type != CB_FETCH_DATA) { hr = HRESULT_FROM_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST); break; }
        status = params->TransferData.CompletionStatus;
        if (status) { finished = 1; break; }
        struct stat st;
        stat(path, &st);
        int64_t off = params->TransferData.Offset, len = params->TransferData.Length;
        if (off < 0 || len < 0 || off + len > st.st_size || !params->TransferData.Buffer) { hr = E_INVALIDARG; break; }
        int inSync = is_in_sync(path);
        int fd = open(path, O_WRONLY | O_CLOEXEC);
        ssize_t written = fd >= 0 ? pwrite(fd, params->TransferData.Buffer, (size_t)len, off) : -1;
        if (fd >= 0) close(fd);
        if (written != len) { hr = HRESULT_FROM_WIN32(win32_from_errno(errno)); break; }
        /* Data from the provider is the remote content: it leaves the file in sync. */
        if (inSync) mark_in_sync(path, 1);
        pthread_mutex_lock(&lock);
        r = request_for(info->TransferKey);
        if (r) {
            r->transferred += len;
            if (r->transferred >= r->length) {
                if (r->offset == 0 && r->length >= r->total) xa_set_flag(path, XA_HYDRATED, 1);
                complete(r, 0);
            }
        }
        pthread_mutex_unlock(&lock);
        break;
    }
    case OP_ACK_DATA:
        if (type != CB_VALIDATE_DATA) { hr = HRESULT_FROM_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST); break; }
        status = params->AckData.CompletionStatus;
        finished = 1;
        break;
    case OP_TRANSFER_PLACEHOLDERS: {
        if (type != CB_FETCH_PLACEHOLDERS) { hr = HRESULT_FROM_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST); break; }
        status = params->TransferPlaceholders.CompletionStatus;
        if (status) { finished = 1; break; }
        uint32_t processed = 0;
        for (uint32_t i = 0; i < params->TransferPlaceholders.PlaceholderCount; i++) {
            CF_PLACEHOLDER_CREATE_INFO *entry = &params->TransferPlaceholders.PlaceholderArray[i];
            entry->Result = create_placeholder(path, entry);
            if (entry->Result == S_OK) processed++;
            else if (hr == S_OK) hr = entry->Result;
        }
        params->TransferPlaceholders.EntriesProcessed = processed;
        pthread_mutex_lock(&lock);
        r = request_for(info->TransferKey);
        if (r) {
            r->transferred += params->TransferPlaceholders.PlaceholderCount;
            if (r->transferred >= params->TransferPlaceholders.PlaceholderTotalCount) {
                if (params->TransferPlaceholders.Flags & CF_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION)
                    xa_set_flag(path, XA_POPULATED, 1);
                complete(r, 0);
            }
        }
        pthread_mutex_unlock(&lock);
        break;
    }
    case OP_ACK_DELETE:
        if (type != CB_DELETE) { hr = HRESULT_FROM_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST); break; }
        status = params->AckDelete.CompletionStatus;
        finished = 1;
        break;
    case OP_ACK_RENAME:
        if (type != CB_RENAME) { hr = HRESULT_FROM_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST); break; }
        status = params->AckRename.CompletionStatus;
        finished = 1;
        break;
    default:
        hr = E_INVALIDARG;
    }
    if (finished) {
        pthread_mutex_lock(&lock);
        r = request_for(info->TransferKey);
        if (r) complete(r, status);
        pthread_mutex_unlock(&lock);
    }
    free(path);
    return hr;
}

EXPORT HRESULT CfConvertToPlaceholder(HANDLE h, const void *identity, uint32_t identityLength, uint32_t flags, int64_t *usn, void *overlapped)
{
    (void)overlapped;
    char *path;
    HRESULT hr = path_of_handle(h, &path);
    if (hr != S_OK) return hr;
    struct stat st;
    stat(path, &st);
    if (is_placeholder(path)) { free(path); return HRESULT_FROM_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST); }
    if (set_identity(path, identity, identityLength) != 0) { hr = HRESULT_FROM_WIN32(win32_from_errno(errno)); free(path); return hr; }
    xa_set_flag(path, XA_PLACEHOLDER, 1);
    if (S_ISDIR(st.st_mode)) xa_set_flag(path, XA_POPULATED, !(flags & 0x4));   /* ENABLE_ON_DEMAND_POPULATION */
    else xa_set_flag(path, XA_HYDRATED, 1);
    mark_in_sync(path, (flags & 0x1) != 0);                                       /* MARK_IN_SYNC */
    if (usn) *usn = (int64_t)st.st_ino;
    free(path);
    return S_OK;
}

EXPORT HRESULT CfSetInSyncState(HANDLE h, uint32_t inSyncState, uint32_t flags, int64_t *usn)
{
    (void)flags;
    char *path;
    HRESULT hr = path_of_handle(h, &path);
    if (hr != S_OK) return hr;
    if (!is_placeholder(path)) hr = HRESULT_FROM_WIN32(ERROR_NOT_A_CLOUD_FILE);
    else if (mark_in_sync(path, inSyncState != 0) != 0) hr = HRESULT_FROM_WIN32(win32_from_errno(errno));
    if (usn) *usn = 0;
    free(path);
    return hr;
}

/* ---------------------------------------------------------------- shell32 */

/* No file browser runs here, so there is no window to tell. */
EXPORT void SHChangeNotify(int eventId, uint32_t flags, const void *item1, const void *item2)
{
    (void)eventId; (void)flags; (void)item1; (void)item2;
}

/* No application is started here; the verb succeeds (a value above 32) for an item that exists. */
EXPORT intptr_t ShellExecuteW(void *hwnd, const WCHAR *operation, const WCHAR *file, const WCHAR *parameters, const WCHAR *directory, int show)
{
    (void)hwnd; (void)parameters; (void)directory; (void)show;
    char *path = host_path(file), *verb = w2u(operation);
    struct stat st;
    intptr_t result = !path || stat(path, &st) != 0 ? ERROR_FILE_NOT_FOUND
                    : verb && strcmp(verb, "open") && strcmp(verb, "explore") ? 31   /* SE_ERR_NOASSOC */
                    : 42;
    free(path);
    free(verb);
    return result;
}

/* ---------------------------------------------------------------- the user's side */

/* Lists a folder as the file browser does: a folder that is not populated yet is filled by the
   provider first. */
EXPORT HRESULT StubListFolder(const WCHAR *folderPath)
{
    char *path = host_path(folderPath);
    struct stat st;
    HRESULT hr = S_OK;
    if (stat(path, &st) != 0) hr = HRESULT_FROM_WIN32(win32_from_errno(errno));
    else if (!S_ISDIR(st.st_mode)) hr = HRESULT_FROM_WIN32(ERROR_PATH_NOT_FOUND);
    else if (is_placeholder(path) && !xa_get_flag(path, XA_POPULATED)) {
        CF_CALLBACK_PARAMETERS params = { .ParamSize = sizeof params };
        static const WCHAR all[] = { '*', 0 };
        params.FetchPlaceholders.Pattern = all;
        uint32_t status = raise_callback(CB_FETCH_PLACEHOLDERS, path, &params, 1, 0, 0, 0);
        if (status) hr = HRESULT_FROM_NT(status);
    }
    free(path);
    return hr;
}

/* Reads a range of a file; a dehydrated placeholder is fetched from the provider first. */
EXPORT HRESULT StubReadFile(const WCHAR *filePath, int64_t offset, uint8_t *buffer, uint32_t length, uint32_t *read)
{
    char *path = host_path(filePath);
    struct stat st;
    HRESULT hr = S_OK;
    if (read) *read = 0;
    if (stat(path, &st) != 0) hr = HRESULT_FROM_WIN32(win32_from_errno(errno));
    else if (is_placeholder(path)) hr = hydrate(path, 0, st.st_size);
    if (hr == S_OK) {
        int fd = open(path, O_RDONLY | O_CLOEXEC);
        ssize_t n = fd >= 0 ? pread(fd, buffer, length, offset) : -1;
        if (fd >= 0) close(fd);
        if (n < 0) hr = HRESULT_FROM_WIN32(win32_from_errno(errno));
        else if (read) *read = (uint32_t)n;
    }
    free(path);
    return hr;
}

static uint32_t item_flags(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode) ? 0x1 : 0;   /* IS_DIRECTORY */
}

/* A handle to the file was opened. */
EXPORT HRESULT StubOpenFile(const WCHAR *filePath)
{
    char *path = host_path(filePath);
    CF_CALLBACK_PARAMETERS params = { .ParamSize = sizeof params };
    uint32_t status = raise_callback(CB_OPEN_COMPLETION, path, &params, 0, 0, 0, 0);
    free(path);
    return status ? HRESULT_FROM_NT(status) : S_OK;
}

/* The last handle to the file was closed; deleted tells whether it was closed for deletion. */
EXPORT HRESULT StubCloseFile(const WCHAR *filePath, BOOL deleted)
{
    char *path = host_path(filePath);
    CF_CALLBACK_PARAMETERS params = { .ParamSize = sizeof params };
    params.CloseCompletion.Flags = deleted ? 0x1 : 0;
    uint32_t status = raise_callback(CB_CLOSE_COMPLETION, path, &params, 0, 0, 0, 0);
    free(path);
    return status ? HRESULT_FROM_NT(status) : S_OK;
}

/* Asks the provider to validate a range of a file, as done before data is used. */
EXPORT HRESULT StubValidateData(const WCHAR *filePath, int64_t offset, int64_t length)
{
    char *path = host_path(filePath);
    CF_CALLBACK_PARAMETERS params = { .ParamSize = sizeof params };
    params.ValidateData.Flags = 0x2;   /* EXPLICIT_HYDRATION */
    params.ValidateData.RequiredFileOffset = offset;
    params.ValidateData.RequiredLength = length;
    uint32_t status = raise_callback(CB_VALIDATE_DATA, path, &params, 1, offset, length, 0);
    free(path);
    return status ? HRESULT_FROM_NT(status) : S_OK;
}

static int remove_tree(const char *path)
{
    struct stat st;
    if (lstat(path, &st) != 0) return -1;
    if (S_ISDIR(st.st_mode)) {
        DIR *d = opendir(path);
        struct dirent *e;
        while (d && (e = readdir(d))) {
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
            char child[PATH_MAX];
            snprintf(child, sizeof child, "%s/%s", path, e->d_name);
            remove_tree(child);
        }
        if (d) closedir(d);
        return rmdir(path);
    }
    return unlink(path);
}

/* Deletes a file or folder: the provider is asked first and the delete happens only if it agrees. */
EXPORT HRESULT StubDeleteItem(const WCHAR *itemPath)
{
    char *path = host_path(itemPath);
    struct stat st;
    if (stat(path, &st) != 0) { HRESULT hr = HRESULT_FROM_WIN32(win32_from_errno(errno)); free(path); return hr; }
    CF_CALLBACK_PARAMETERS params = { .ParamSize = sizeof params };
    params.Delete.Flags = item_flags(path);
    HRESULT hr = S_OK;
    uint32_t status = is_placeholder(path) ? raise_callback(CB_DELETE, path, &params, 1, 0, 0, 0) : 0;
    if (status) hr = HRESULT_FROM_NT(status);
    else if (remove_tree(path) != 0) hr = HRESULT_FROM_WIN32(win32_from_errno(errno));
    else {
        memset(&params, 0, sizeof params);
        params.ParamSize = sizeof params;
        /* The item is gone; the completion names it by its former path. */
        raise_callback(CB_DELETE_COMPLETION, path, &params, 0, 0, 0, 0);
    }
    free(path);
    return hr;
}

/* Renames or moves an item: the provider is asked first, then told when it is done. */
EXPORT HRESULT StubRenameItem(const WCHAR *sourcePath, const WCHAR *targetPath)
{
    char *source = host_path(sourcePath), *target = host_path(targetPath);
    struct stat st;
    HRESULT hr = S_OK;
    if (stat(source, &st) != 0) hr = HRESULT_FROM_WIN32(win32_from_errno(errno));
    uint32_t status = 0;
    if (hr == S_OK && is_placeholder(source)) {
        CF_CALLBACK_PARAMETERS params = { .ParamSize = sizeof params };
        WCHAR *wtarget = u2w(target);
        params.Rename.Flags = item_flags(source) | 0x2 | 0x4;   /* SOURCE_IN_SCOPE, TARGET_IN_SCOPE */
        params.Rename.TargetPath = wtarget;
        status = raise_callback(CB_RENAME, source, &params, 1, 0, 0, 0);
        free(wtarget);
        if (status) hr = HRESULT_FROM_NT(status);
    }
    if (hr == S_OK && rename(source, target) != 0) hr = HRESULT_FROM_WIN32(win32_from_errno(errno));
    if (hr == S_OK && is_placeholder(target)) {
        CF_CALLBACK_PARAMETERS params = { .ParamSize = sizeof params };
        WCHAR *wsource = u2w(source);
        params.RenameCompletion.Flags = item_flags(target);
        params.RenameCompletion.SourcePath = wsource;
        raise_callback(CB_RENAME_COMPLETION, target, &params, 0, 0, 0, 0);
        free(wsource);
    }
    free(source);
    free(target);
    return hr;
}
