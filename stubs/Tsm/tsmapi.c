/*
 * Stand-in for the TSM client API library (tsmapi64.dll) and the TSM server behind it, used on
 * machines without a TSM server. Mono loads it as libtsmapi64.so (from LD_LIBRARY_PATH, which
 * tests/run and Melretro.SQLsafe.Service.Backup/start.sh set; stubs/Tsm/build.sh builds it with gcc) for the entry points
 * that Shared's TsmApi declares (Interop/ObjectStructures/TsmApi.cs), with the structure layouts that Shared declares
 * (Interop/ and Tape/TSM/).
 *
 * The server is a folder on this machine: $SQLSAFE_TSM_FOLDER (default <temp folder>/sqlsafe-tsm)
 * holds one folder per server, named <TCPSERVERADDRESS>_<TCPPORT> after the client options (the
 * port is 1500 when none is given). A server is reachable when its folder exists; else a session
 * ends with RC -50. Its folder holds:
 *   nextid             the last object id handed out
 *   <NODE>/password    the node's password: the first session of a node registers it with the
 *                      password it gives (open registration), later sessions must give the same
 *                      one, else RC 137
 *   <NODE>/filespaces  the node's registered file spaces, one a line
 *   <NODE>/<id>.obj    an object's attributes, one "name=value" a line: file space, high- and
 *                      low-level name, type, copy group, state, insert time, owner, management
 *                      class, size estimate and object info
 *   <NODE>/<id>.dat    its data
 * Client options come from the environment options file that tsmSetUp names, then the options
 * file and the option string of tsmInitEx (NODENAME, TCPSERVERADDRESS, TCPPORT, PASSWORD); the node
 * and password of tsmInitEx come first. Sent objects and deletions take effect when their
 * transaction commits; a new backup version of a name makes the one before it inactive.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdarg.h>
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
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;

/* The structures as Shared declares them (Pack 8, Unicode strings as UTF-16). */
typedef struct { uint32_t HighPart, LowPart; } TsmObjectId;
typedef struct { uint16_t year; uint8_t month, day, hour, minute, second; } TsmDate;
typedef struct { int16_t StructVersion, Version, Release, Level, SubLevel; int32_t Unicode; } ApiVersion;
typedef struct { uint16_t Size; uint32_t Flags; uint32_t Mask; uint8_t *Handle; uint32_t Length; } SizedHeader;
typedef struct {
	uint16_t Length; wchar16 FirstText[1280], SecondText[1280], ThirdText[1280]; wchar16 *Buffer;
	wchar16 ShortText[256]; int32_t Flags, Count;
} LargeStringRecord;
typedef struct {
	uint16_t Version; void *SessionHandle;
	wchar16 *ServerName, *OwnerName, *Description, *UserName, *UserPassword, *Label, *Comment, *Owner;
	wchar16 DirectoryDelimiter; int32_t Count; uint8_t Length, SessionMode;
} SessionInfo;
typedef struct {
	uint16_t Version; int16_t UserNameAuthorities, InfoCode; wchar16 ServerName[65];
	uint16_t ServerVersion, ServerRelease, ServerLevel, ServerSubLevel;
} NodeInfo;
typedef struct {
	uint16_t SessionVersion; wchar16 ServerName[65]; uint16_t ServerPlatform; TsmDate ServerDate;
	wchar16 ServerLevel[33]; uint16_t MaxVersion, MinVersion, ProtocolVersion, ProtocolLevel;
	wchar16 ServerTypeName[17]; wchar16 DelimiterChar, EscapeChar; uint8_t MajorVersion, MinorVersion, PatchLevel;
	uint32_t MaxObjectSize; uint16_t SessionFlags; wchar16 NodeName[65], OwnerName[65], ConfigFilePath[1280];
	uint8_t AuthMode; wchar16 ClientHost[31], ClientAddress[31]; TsmDate SessionStartDate; wchar16 SessionUser[31];
	uint16_t ReadBufferSize, WriteBufferSize; wchar16 ServerAddress[65]; int32_t ResultCode;
} TsmSessionInfo;
typedef struct { wchar16 FileSpace[1025], HighLevel[1025], LowLevel[257]; uint8_t ObjectType; } ObjectName;
typedef struct {
	uint16_t Length; wchar16 Name[31]; int32_t Index, Offset; wchar16 Label[31], Description[31];
} NodeInfoRecord;
typedef struct {
	uint16_t Length; wchar16 Name[65]; TsmObjectId Key; int32_t Flags; uint16_t Length2;
	wchar16 *Text, *Path; uint8_t Overwrite, OverwriteOnClose;
} ObjectDescriptor;
typedef struct { uint16_t Length; char Text[501]; } LengthPrefixedString;
typedef struct { char Character; uint16_t Length; char Text[501]; } CharHeaderBuffer;
typedef union { LengthPrefixedString FirstView, SecondView; CharHeaderBuffer CharView; } StringUnion;
typedef struct {
	uint16_t Length; wchar16 *Name, *Path; TsmObjectId Start, End; StringUnion Data;
} ExtendedRecord;
typedef struct { uint16_t Length; TsmObjectId Start, End; } RangeRecord;
typedef struct { uint16_t Length; uint32_t Flags; TsmObjectId *Handle; RangeRecord *Parent; } HandleRecord;
typedef struct { uint16_t Length; ObjectName *Handle; char *Name; uint8_t Status; TsmDate Date; } DateRecord;
typedef struct { uint16_t Version; TsmObjectId ObjectId; } ResultUnion;
typedef struct { ObjectName objName; uint32_t copyGroup; TsmObjectId objId; uint8_t objState; TsmDate insDate; } QueryResponseBackupData;

/* The sizes Mono marshals these structures to. */
_Static_assert(sizeof(SizedHeader) == 32 && sizeof(LargeStringRecord) == 8216 && sizeof(SessionInfo) == 96, "layout");
_Static_assert(sizeof(NodeInfo) == 144 && sizeof(TsmSessionInfo) == 3420 && offsetof(TsmSessionInfo, ServerAddress) == 3286, "layout");
_Static_assert(sizeof(ObjectName) == 4616 && sizeof(NodeInfoRecord) == 196 && sizeof(ObjectDescriptor) == 176, "layout");
_Static_assert(sizeof(ExtendedRecord) == 552 && sizeof(RangeRecord) == 20 && sizeof(HandleRecord) == 24, "layout");
_Static_assert(sizeof(DateRecord) == 40 && sizeof(ResultUnion) == 12 && sizeof(QueryResponseBackupData) == 4640, "layout");

/* Return codes: the ones Shared names (121, 137, 2062, 2200) and this stand-in's others. */
enum {
	RC_OK = 0, RC_NO_MATCH = 2, RC_COMM_FAILURE = -50, RC_FINISHED = 121, RC_AUTH_FAILURE = 137,
	RC_NO_OPTIONS_FILE = 406, RC_NO_NODE = 2050, RC_INVALID_HANDLE = 2014, RC_BAD_CALL_SEQUENCE = 2041,
	RC_FS_NOT_REGISTERED = 2061, RC_FS_ALREADY_REGISTERED = 2062, RC_INVALID_REQUEST = 2100,
	RC_BUFFER_TOO_SMALL = 2107, RC_IO_ERROR = 2110, RC_MORE_DATA = 2200, RC_CHECK_REASON_CODE = 2302
};
/* Reason codes of tsmEndTxn. */
enum { RS_NONE = 0, RS_NO_MATCH = 2, RS_ABORTED_BY_CLIENT = 157 };
/* Object states and copy groups. */
enum { STATE_ACTIVE = 1, STATE_INACTIVE = 2, STATE_ANY = 3 };
enum { COPY_BACKUP = 1, COPY_ARCHIVE = 2 };

#define NAME_BYTES 3200
#define MAX_SESSIONS 256

struct object {
	uint64_t id;
	char fs[NAME_BYTES], hl[NAME_BYTES], ll[NAME_BYTES], owner[256], mc[128], info[2048];
	int type, copygroup, state;
	time_t inserted;
	uint64_t size;
};

struct session {
	char server[PATH_MAX], node_dir[PATH_MAX], node[200], address[200], port[32], config[PATH_MAX];
	char error[512];
	int in_txn, in_send, in_query, in_get;
	/* the transaction: objects sent (data written, attributes kept until commit) and ids to delete */
	struct object *sent; int n_sent;
	uint64_t *deleted; int n_deleted;
	FILE *send_data;
	/* the query's objects and the next to hand out */
	struct object *found; int n_found, next_found;
	/* the objects to get, their ranges, the next one and the open one's data */
	uint64_t *get_ids; uint64_t *get_offsets, *get_lengths; int n_get, next_get;
	FILE *get_data; uint64_t get_left; int get_to_end;
};

static pthread_mutex_t sessions_lock = PTHREAD_MUTEX_INITIALIZER;
static struct session *sessions[MAX_SESSIONS + 1];
static char env_options_file[PATH_MAX];

/* ---- strings ---- */

/* UTF-16 (at most max units, or up to its NUL) to UTF-8. */
static void from_utf16(const wchar16 *s, size_t max, char *out, size_t size)
{
	size_t n = 0;
	for (size_t i = 0; s && i < max && s[i]; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < max && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		char b[4]; int k;
		if (c < 0x80) { b[0] = c; k = 1; }
		else if (c < 0x800) { b[0] = 0xC0 | c >> 6; b[1] = 0x80 | (c & 0x3F); k = 2; }
		else if (c < 0x10000) { b[0] = 0xE0 | c >> 12; b[1] = 0x80 | (c >> 6 & 0x3F); b[2] = 0x80 | (c & 0x3F); k = 3; }
		else { b[0] = 0xF0 | c >> 18; b[1] = 0x80 | (c >> 12 & 0x3F); b[2] = 0x80 | (c >> 6 & 0x3F); b[3] = 0x80 | (c & 0x3F); k = 4; }
		if (n + k >= size)
			break;
		memcpy(out + n, b, k);
		n += k;
	}
	out[n] = 0;
}

/* UTF-8 to UTF-16 in a field of size units, NUL-terminated. */
static void to_utf16(const char *s, wchar16 *out, size_t size)
{
	size_t n = 0;
	const unsigned char *p = (const unsigned char *)s;
	while (*p && n + 1 < size) {
		uint32_t c = *p++;
		if (c >= 0xF0) { c = (c & 0x07) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
		else if (c >= 0xE0) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
		else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
		if (c >= 0x10000) {
			if (n + 2 >= size)
				break;
			out[n++] = 0xD800 + ((c - 0x10000) >> 10);
			c = 0xDC00 + ((c - 0x10000) & 0x3FF);
		}
		out[n++] = c;
	}
	out[n] = 0;
}

static void copy_text(char *out, size_t size, const char *s)
{
	snprintf(out, size, "%s", s ? s : "");
}

static void trim(char *s)
{
	size_t n = strlen(s);
	while (n && isspace((unsigned char)s[n - 1]))
		s[--n] = 0;
	size_t i = 0;
	while (isspace((unsigned char)s[i]))
		i++;
	memmove(s, s + i, n - i + 1);
}

/* TSM's wildcards, ignoring case: * any run of characters, ? one character. */
static int matches(const char *pattern, const char *s)
{
	if (*pattern == 0)
		return *s == 0;
	if (*pattern == '*')
		return matches(pattern + 1, s) || (*s && matches(pattern, s + 1));
	if (*s && (*pattern == '?' || tolower((unsigned char)*pattern) == tolower((unsigned char)*s)))
		return matches(pattern + 1, s + 1);
	return 0;
}

static void to_date(time_t t, TsmDate *d)
{
	struct tm tm;
	localtime_r(&t, &tm);
	d->year = tm.tm_year + 1900; d->month = tm.tm_mon + 1; d->day = tm.tm_mday;
	d->hour = tm.tm_hour; d->minute = tm.tm_min; d->second = tm.tm_sec;
}

static uint64_t id_value(TsmObjectId id)
{
	return (uint64_t)id.HighPart << 32 | id.LowPart;
}

/* ---- sessions ---- */

static struct session *get_session(uint32_t handle)
{
	pthread_mutex_lock(&sessions_lock);
	struct session *s = handle > 0 && handle <= MAX_SESSIONS ? sessions[handle] : NULL;
	pthread_mutex_unlock(&sessions_lock);
	return s;
}

static short fail(struct session *s, short rc, const char *format, ...) __attribute__((format(printf, 3, 4)));
static short fail(struct session *s, short rc, const char *format, ...)
{
	if (s) {
		va_list args;
		va_start(args, format);
		vsnprintf(s->error, sizeof s->error, format, args);
		va_end(args);
	}
	return rc;
}

/* ---- the server's files ---- */

/* Holds the server's lock (flock on <server>/lock) while its files change or are listed. */
static int lock_server(struct session *s)
{
	char path[PATH_MAX + 8];
	snprintf(path, sizeof path, "%s/lock", s->server);
	int fd = open(path, O_CREAT | O_RDWR, 0644);
	if (fd >= 0)
		flock(fd, LOCK_EX);
	return fd;
}

static void unlock_server(int fd)
{
	if (fd >= 0)
		close(fd);
}

static void object_path(struct session *s, uint64_t id, const char *suffix, char *path, size_t size)
{
	snprintf(path, size, "%s/%llu.%s", s->node_dir, (unsigned long long)id, suffix);
}

static int write_object(struct session *s, const struct object *o)
{
	char path[PATH_MAX + 32], tmp[PATH_MAX + 40];
	object_path(s, o->id, "obj", path, sizeof path);
	snprintf(tmp, sizeof tmp, "%s.tmp", path);
	FILE *f = fopen(tmp, "w");
	if (!f)
		return -1;
	fprintf(f, "fs=%s\nhl=%s\nll=%s\ntype=%d\ncopygroup=%d\nstate=%d\ninserted=%lld\nowner=%s\nmc=%s\nsize=%llu\ninfo=%s\n",
		o->fs, o->hl, o->ll, o->type, o->copygroup, o->state, (long long)o->inserted, o->owner, o->mc,
		(unsigned long long)o->size, o->info);
	if (fclose(f) != 0)
		return -1;
	return rename(tmp, path);
}

static int read_object(struct session *s, uint64_t id, struct object *o)
{
	char path[PATH_MAX + 32], line[NAME_BYTES + 16];
	object_path(s, id, "obj", path, sizeof path);
	FILE *f = fopen(path, "r");
	if (!f)
		return -1;
	memset(o, 0, sizeof *o);
	o->id = id;
	while (fgets(line, sizeof line, f)) {
		line[strcspn(line, "\n")] = 0;
		char *value = strchr(line, '=');
		if (!value)
			continue;
		*value++ = 0;
		if (!strcmp(line, "fs")) copy_text(o->fs, sizeof o->fs, value);
		else if (!strcmp(line, "hl")) copy_text(o->hl, sizeof o->hl, value);
		else if (!strcmp(line, "ll")) copy_text(o->ll, sizeof o->ll, value);
		else if (!strcmp(line, "type")) o->type = atoi(value);
		else if (!strcmp(line, "copygroup")) o->copygroup = atoi(value);
		else if (!strcmp(line, "state")) o->state = atoi(value);
		else if (!strcmp(line, "inserted")) o->inserted = (time_t)atoll(value);
		else if (!strcmp(line, "owner")) copy_text(o->owner, sizeof o->owner, value);
		else if (!strcmp(line, "mc")) copy_text(o->mc, sizeof o->mc, value);
		else if (!strcmp(line, "size")) o->size = strtoull(value, NULL, 10);
		else if (!strcmp(line, "info")) copy_text(o->info, sizeof o->info, value);
	}
	fclose(f);
	return 0;
}

static int by_id(const void *a, const void *b)
{
	uint64_t x = ((const struct object *)a)->id, y = ((const struct object *)b)->id;
	return x < y ? -1 : x > y;
}

/* The node's committed objects, in the order they were sent (caller holds the server's lock). */
static struct object *list_objects(struct session *s, int *count)
{
	struct object *list = NULL;
	int n = 0;
	DIR *dir = opendir(s->node_dir);
	struct dirent *e;
	while (dir && (e = readdir(dir))) {
		size_t len = strlen(e->d_name);
		if (len < 5 || strcmp(e->d_name + len - 4, ".obj"))
			continue;
		struct object *grown = realloc(list, (n + 1) * sizeof *list);
		if (!grown)
			break;
		list = grown;
		if (read_object(s, strtoull(e->d_name, NULL, 10), &list[n]) == 0)
			n++;
	}
	if (dir)
		closedir(dir);
	if (n)
		qsort(list, n, sizeof *list, by_id);
	*count = n;
	return list;
}

static uint64_t next_object_id(struct session *s)
{
	char path[PATH_MAX + 8];
	snprintf(path, sizeof path, "%s/nextid", s->server);
	unsigned long long last = 0;
	FILE *f = fopen(path, "r");
	if (f) {
		if (fscanf(f, "%llu", &last) != 1)
			last = 0;
		fclose(f);
	}
	f = fopen(path, "w");
	if (!f)
		return 0;
	fprintf(f, "%llu\n", last + 1);
	fclose(f);
	return last + 1;
}

static int filespace_registered(struct session *s, const char *name)
{
	char path[PATH_MAX + 16], line[NAME_BYTES + 2];
	snprintf(path, sizeof path, "%s/filespaces", s->node_dir);
	FILE *f = fopen(path, "r");
	int found = 0;
	while (f && !found && fgets(line, sizeof line, f)) {
		line[strcspn(line, "\n")] = 0;
		found = strcasecmp(line, name) == 0;
	}
	if (f)
		fclose(f);
	return found;
}

/* ---- client options ---- */

struct options {
	char node[200], address[200], port[32], password[200];
};

static void set_option(struct options *o, const char *name, const char *value)
{
	if (!strcasecmp(name, "NODENAME")) copy_text(o->node, sizeof o->node, value);
	else if (!strcasecmp(name, "TCPSERVERADDRESS")) copy_text(o->address, sizeof o->address, value);
	else if (!strcasecmp(name, "TCPPORT")) copy_text(o->port, sizeof o->port, value);
	else if (!strcasecmp(name, "PASSWORD")) copy_text(o->password, sizeof o->password, value);
}

/* An options file: "NAME value" lines; lines starting with * are comments. */
static int read_options_file(const char *path, struct options *o)
{
	char line[4096];
	FILE *f = fopen(path, "r");
	if (!f)
		return -1;
	while (fgets(line, sizeof line, f)) {
		if (!strncmp(line, "\xEF\xBB\xBF", 3))
			memmove(line, line + 3, strlen(line + 3) + 1);
		trim(line);
		if (line[0] == 0 || line[0] == '*')
			continue;
		size_t split = strcspn(line, " \t");
		if (line[split] == 0)
			continue;
		line[split] = 0;
		char *value = line + split + 1;
		trim(value);
		set_option(o, line, value);
	}
	fclose(f);
	return 0;
}

/* An option string: "-name=value" words. */
static void read_option_string(const char *text, struct options *o)
{
	char copy[4096];
	copy_text(copy, sizeof copy, text);
	for (char *word = strtok(copy, " \t"); word; word = strtok(NULL, " \t")) {
		char *value = strchr(word, '=');
		if (word[0] != '-' || !value)
			continue;
		*value++ = 0;
		set_option(o, word + 1, value);
	}
}

static void server_root(char *out, size_t size)
{
	const char *root = getenv("SQLSAFE_TSM_FOLDER");
	const char *tmp = getenv("TMPDIR");
	if (root && *root)
		copy_text(out, size, root);
	else
		snprintf(out, size, "%s/sqlsafe-tsm", tmp && *tmp ? tmp : "/tmp");
}

/* ---- entry points ---- */

void tsmQueryApiVersionEx(ApiVersion *version)
{
	version->Version = 6;
	version->Release = 4;
	version->Level = 0;
	version->SubLevel = 0;
	version->Unicode = 1;
}

short tsmSetUp(int mtFlag, LargeStringRecord *setup)
{
	(void)mtFlag;
	pthread_mutex_lock(&sessions_lock);
	from_utf16(setup->SecondText, 1280, env_options_file, sizeof env_options_file);
	pthread_mutex_unlock(&sessions_lock);
	return RC_OK;
}

short tsmRCMsg(uint32_t handle, short rc, wchar16 *message)
{
	struct session *s = get_session(handle);
	char text[700];
	const char *what;
	switch (rc) {
	case RC_OK: what = "The call succeeded"; break;
	case RC_NO_MATCH: what = "No object on the server matches"; break;
	case RC_COMM_FAILURE: what = "Session rejected: TCP/IP connection failure"; break;
	case RC_FINISHED: what = "Finished"; break;
	case RC_AUTH_FAILURE: what = "Session rejected: authentication failure"; break;
	case RC_NO_OPTIONS_FILE: what = "The options file was not found"; break;
	case RC_NO_NODE: what = "No node name was given"; break;
	case RC_INVALID_HANDLE: what = "Unknown session handle"; break;
	case RC_BAD_CALL_SEQUENCE: what = "The call is out of sequence"; break;
	case RC_FS_NOT_REGISTERED: what = "The file space is not registered"; break;
	case RC_FS_ALREADY_REGISTERED: what = "The file space is already registered"; break;
	case RC_INVALID_REQUEST: what = "The request is not valid"; break;
	case RC_BUFFER_TOO_SMALL: what = "The buffer is too small"; break;
	case RC_IO_ERROR: what = "The server could not read or write its files"; break;
	case RC_MORE_DATA: what = "There is more data"; break;
	case RC_CHECK_REASON_CODE: what = "The transaction ended: check its reason code"; break;
	default: what = "Unknown return code"; break;
	}
	if (s && s->error[0])
		snprintf(text, sizeof text, "TSM (RC%d) %s: %s", rc, what, s->error);
	else
		snprintf(text, sizeof text, "TSM (RC%d) %s.", rc, what);
	to_utf16(text, message, 256);
	return RC_OK;
}

short tsmInitEx(uint32_t *handle, SessionInfo *in, NodeInfo *out)
{
	struct session *s = calloc(1, sizeof *s);
	if (!s)
		return RC_IO_ERROR;
	pthread_mutex_lock(&sessions_lock);
	uint32_t h = 0;
	for (uint32_t i = 1; i <= MAX_SESSIONS && !h; i++)
		if (!sessions[i])
			h = i;
	if (h)
		sessions[h] = s;
	char env_file[PATH_MAX];
	copy_text(env_file, sizeof env_file, env_options_file);
	pthread_mutex_unlock(&sessions_lock);
	if (!h) {
		free(s);
		return RC_INVALID_HANDLE;
	}
	*handle = h;

	struct options o;
	char text[4096];
	memset(&o, 0, sizeof o);
	if (env_file[0])
		read_options_file(env_file, &o);
	from_utf16(in->Comment, SIZE_MAX, s->config, sizeof s->config);
	if (s->config[0] && read_options_file(s->config, &o) != 0)
		return fail(s, RC_NO_OPTIONS_FILE, "%s", s->config);
	from_utf16(in->Owner, SIZE_MAX, text, sizeof text);
	read_option_string(text, &o);
	from_utf16(in->ServerName, SIZE_MAX, text, sizeof text);
	if (text[0])
		copy_text(o.node, sizeof o.node, text);
	from_utf16(in->Description, SIZE_MAX, text, sizeof text);
	if (text[0])
		copy_text(o.password, sizeof o.password, text);
	for (char *c = o.node; *c; c++)
		*c = toupper((unsigned char)*c);
	copy_text(s->node, sizeof s->node, o.node);
	copy_text(s->address, sizeof s->address, o.address);
	copy_text(s->port, sizeof s->port, o.port[0] ? o.port : "1500");

	char root[PATH_MAX];
	struct stat st;
	server_root(root, sizeof root);
	snprintf(s->server, sizeof s->server, "%s/%s_%s", root, s->address, s->port);
	if (!s->address[0] || strchr(s->address, '/') || strchr(s->port, '/') || stat(s->server, &st) != 0 || !S_ISDIR(st.st_mode))
		return fail(s, RC_COMM_FAILURE, "no TSM server answers at %s:%s (%s is not a server folder)", s->address, s->port, s->server);
	if (!s->node[0] || strchr(s->node, '/'))
		return fail(s, RC_NO_NODE, "neither the options nor the call name a node");
	snprintf(s->node_dir, sizeof s->node_dir, "%s/%s", s->server, s->node);

	char path[PATH_MAX + 16], stored[200] = "";
	snprintf(path, sizeof path, "%s/password", s->node_dir);
	int lock = lock_server(s);
	FILE *f = fopen(path, "r");
	if (f) {
		if (!fgets(stored, sizeof stored, f))
			stored[0] = 0;
		stored[strcspn(stored, "\n")] = 0;
		fclose(f);
	} else if (o.password[0]) {
		mkdir(s->node_dir, 0755);
		f = fopen(path, "w");
		if (f) {
			fprintf(f, "%s\n", o.password);
			fclose(f);
			copy_text(stored, sizeof stored, o.password);
		}
	}
	unlock_server(lock);
	if (!stored[0] || strcmp(stored, o.password) != 0)
		return fail(s, RC_AUTH_FAILURE, "the password of node %s on %s:%s was not accepted", s->node, s->address, s->port);

	if (out) {
		to_utf16(s->address, out->ServerName, 65);
		out->ServerVersion = 6;
		out->ServerRelease = 4;
		out->ServerLevel = 0;
		out->ServerSubLevel = 0;
	}
	return RC_OK;
}

short tsmQuerySessInfo(uint32_t handle, TsmSessionInfo *info)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	char name[300];
	to_utf16(s->address, info->ServerName, 65);
	info->ServerPlatform = (uint16_t)atoi(s->port);
	to_date(time(NULL), &info->ServerDate);
	to_utf16("folder", info->ServerLevel, 33);
	info->MaxVersion = 6;
	info->MinVersion = 4;
	info->ProtocolVersion = 0;
	info->ProtocolLevel = 0;
	to_utf16("STANDIN", info->ServerTypeName, 17);
	info->DelimiterChar = '\\';
	info->EscapeChar = '\\';
	to_utf16(s->node, info->NodeName, 65);
	to_utf16(s->config, info->ConfigFilePath, 1280);
	snprintf(name, sizeof name, "%s_%s", s->address, s->port);
	to_utf16(name, info->ServerAddress, 65);
	return RC_OK;
}

/* Takes back what an unfinished transaction sent. */
static void drop_transaction(struct session *s)
{
	char path[PATH_MAX + 32];
	if (s->send_data) {
		fclose(s->send_data);
		s->send_data = NULL;
	}
	for (int i = 0; i < s->n_sent; i++) {
		object_path(s, s->sent[i].id, "dat", path, sizeof path);
		unlink(path);
	}
	free(s->sent);
	free(s->deleted);
	s->sent = NULL;
	s->deleted = NULL;
	s->n_sent = s->n_deleted = 0;
	s->in_txn = s->in_send = 0;
}

static void end_get(struct session *s)
{
	if (s->get_data)
		fclose(s->get_data);
	s->get_data = NULL;
	free(s->get_ids);
	free(s->get_offsets);
	free(s->get_lengths);
	s->get_ids = s->get_offsets = s->get_lengths = NULL;
	s->n_get = s->next_get = 0;
	s->in_get = 0;
}

short tsmTerminate(uint32_t handle)
{
	struct session *s = get_session(handle);
	if (!s)
		return RC_INVALID_HANDLE;
	drop_transaction(s);
	end_get(s);
	free(s->found);
	pthread_mutex_lock(&sessions_lock);
	sessions[handle] = NULL;
	pthread_mutex_unlock(&sessions_lock);
	free(s);
	return RC_OK;
}

short tsmRegisterFS(uint32_t handle, ExtendedRecord *fs)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	char name[NAME_BYTES], path[PATH_MAX + 16];
	from_utf16(fs->Name, SIZE_MAX, name, sizeof name);
	if (!name[0])
		return fail(s, RC_INVALID_REQUEST, "no file space name");
	int lock = lock_server(s);
	short rc = RC_OK;
	if (filespace_registered(s, name)) {
		rc = fail(s, RC_FS_ALREADY_REGISTERED, "%s", name);
	} else {
		snprintf(path, sizeof path, "%s/filespaces", s->node_dir);
		FILE *f = fopen(path, "a");
		if (!f || fprintf(f, "%s\n", name) < 0)
			rc = fail(s, RC_IO_ERROR, "%s: %s", path, strerror(errno));
		if (f)
			fclose(f);
	}
	unlock_server(lock);
	return rc;
}

short tsmBeginTxn(uint32_t handle)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (s->in_txn || s->in_query || s->in_get)
		return fail(s, RC_BAD_CALL_SEQUENCE, "a transaction, query or get is open");
	s->in_txn = 1;
	return RC_OK;
}

short tsmBindMC(uint32_t handle, ObjectName *name, int sendType, NodeInfoRecord *key)
{
	(void)name;
	(void)sendType;
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	/* The server has one management class, with a backup and an archive copy group. */
	to_utf16("STANDARD", key->Name, 31);
	key->Index = 1;
	key->Offset = 1;
	to_utf16("BACKUPPOOL", key->Label, 31);
	to_utf16("ARCHIVEPOOL", key->Description, 31);
	return RC_OK;
}

short tsmSendObj(uint32_t handle, int sendType, void *description, ObjectName *name, ObjectDescriptor *attributes, SizedHeader *data)
{
	(void)description;
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (!s->in_txn || s->in_send)
		return fail(s, RC_BAD_CALL_SEQUENCE, "no transaction, or an object is being sent");
	struct object o;
	memset(&o, 0, sizeof o);
	from_utf16(name->FileSpace, 1025, o.fs, sizeof o.fs);
	from_utf16(name->HighLevel, 1025, o.hl, sizeof o.hl);
	from_utf16(name->LowLevel, 257, o.ll, sizeof o.ll);
	o.type = name->ObjectType;
	o.copygroup = sendType == 1 || sendType == 3 ? COPY_ARCHIVE : COPY_BACKUP;
	if (!filespace_registered(s, o.fs))
		return fail(s, RC_FS_NOT_REGISTERED, "%s", o.fs);
	if (attributes) {
		from_utf16(attributes->Name, 65, o.owner, sizeof o.owner);
		from_utf16(attributes->Text, attributes->Length2 ? attributes->Length2 : SIZE_MAX, o.info, sizeof o.info);
		from_utf16(attributes->Path, SIZE_MAX, o.mc, sizeof o.mc);
		o.size = id_value(attributes->Key);
	}
	if (!o.mc[0])
		copy_text(o.mc, sizeof o.mc, "STANDARD");
	int lock = lock_server(s);
	o.id = next_object_id(s);
	unlock_server(lock);
	char path[PATH_MAX + 32];
	object_path(s, o.id, "dat", path, sizeof path);
	struct object *grown = realloc(s->sent, (s->n_sent + 1) * sizeof *s->sent);
	if (!o.id || !grown || !(s->send_data = fopen(path, "wb"))) {
		if (grown)
			s->sent = grown;
		return fail(s, RC_IO_ERROR, "%s: %s", path, strerror(errno));
	}
	s->sent = grown;
	s->sent[s->n_sent++] = o;
	s->in_send = 1;
	if (data && data->Flags) {
		if (fwrite(data->Handle, 1, data->Flags, s->send_data) != data->Flags)
			return fail(s, RC_IO_ERROR, "%s: %s", path, strerror(errno));
		data->Mask = data->Flags;
	}
	return RC_OK;
}

short tsmSendData(uint32_t handle, SizedHeader *data)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (!s->in_send)
		return fail(s, RC_BAD_CALL_SEQUENCE, "no object is being sent");
	if (data->Flags && fwrite(data->Handle, 1, data->Flags, s->send_data) != data->Flags)
		return fail(s, RC_IO_ERROR, "writing object data: %s", strerror(errno));
	data->Mask = data->Flags;
	return RC_OK;
}

short tsmEndSendObj(uint32_t handle)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (!s->in_send)
		return fail(s, RC_BAD_CALL_SEQUENCE, "no object is being sent");
	s->in_send = 0;
	int failed = fclose(s->send_data) != 0;
	s->send_data = NULL;
	return failed ? fail(s, RC_IO_ERROR, "writing object data: %s", strerror(errno)) : RC_OK;
}

short tsmDeleteObj(uint32_t handle, int deleteType, ResultUnion what)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (!s->in_txn || s->in_send)
		return fail(s, RC_BAD_CALL_SEQUENCE, "no transaction, or an object is being sent");
	if (deleteType != 2)
		return fail(s, RC_INVALID_REQUEST, "objects are deleted by their id");
	uint64_t *grown = realloc(s->deleted, (s->n_deleted + 1) * sizeof *s->deleted);
	if (!grown)
		return RC_IO_ERROR;
	s->deleted = grown;
	s->deleted[s->n_deleted++] = id_value(what.ObjectId);
	return RC_OK;
}

short tsmEndTxn(uint32_t handle, uint8_t vote, uint16_t *reason)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (!s->in_txn || s->in_send)
		return fail(s, RC_BAD_CALL_SEQUENCE, "no transaction, or an object is being sent");
	*reason = RS_NONE;
	if (vote != 1) {
		drop_transaction(s);
		*reason = RS_ABORTED_BY_CLIENT;
		return RC_OK;
	}
	char path[PATH_MAX + 32];
	int lock = lock_server(s);
	struct object o;
	for (int i = 0; i < s->n_deleted; i++) {
		if (read_object(s, s->deleted[i], &o) != 0) {
			unlock_server(lock);
			drop_transaction(s);
			*reason = RS_NO_MATCH;
			return fail(s, RC_CHECK_REASON_CODE, "object %llu does not exist", (unsigned long long)s->deleted[i]);
		}
	}
	for (int i = 0; i < s->n_deleted; i++) {
		object_path(s, s->deleted[i], "obj", path, sizeof path);
		unlink(path);
		object_path(s, s->deleted[i], "dat", path, sizeof path);
		unlink(path);
	}
	int count = 0;
	struct object *existing = list_objects(s, &count);
	short rc = RC_OK;
	time_t now = time(NULL);
	for (int i = 0; i < s->n_sent; i++) {
		struct object *sent = &s->sent[i];
		for (int k = 0; k < count; k++) {
			struct object *e = &existing[k];
			if (sent->copygroup == COPY_BACKUP && e->copygroup == COPY_BACKUP && e->state == STATE_ACTIVE
				&& !strcasecmp(e->fs, sent->fs) && !strcasecmp(e->hl, sent->hl) && !strcasecmp(e->ll, sent->ll)) {
				e->state = STATE_INACTIVE;
				write_object(s, e);
			}
		}
		sent->state = STATE_ACTIVE;
		sent->inserted = now;
		if (write_object(s, sent) != 0)
			rc = fail(s, RC_IO_ERROR, "writing the attributes of object %llu: %s", (unsigned long long)sent->id, strerror(errno));
	}
	free(existing);
	unlock_server(lock);
	s->n_sent = 0;
	drop_transaction(s);
	return rc;
}

short tsmBeginQuery(uint32_t handle, int type, DateRecord *query)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (s->in_txn || s->in_query || s->in_get)
		return fail(s, RC_BAD_CALL_SEQUENCE, "a transaction, query or get is open");
	if (type > 2 || !query)
		return fail(s, RC_INVALID_REQUEST, "only archive and backup objects are queried");
	char fs[NAME_BYTES] = "*", hl[NAME_BYTES] = "*", ll[NAME_BYTES] = "*";
	if (query->Handle) {
		from_utf16(query->Handle->FileSpace, 1025, fs, sizeof fs);
		from_utf16(query->Handle->HighLevel, 1025, hl, sizeof hl);
		from_utf16(query->Handle->LowLevel, 257, ll, sizeof ll);
	}
	int state = type == 2 ? STATE_ACTIVE : query->Status ? query->Status : STATE_ACTIVE;
	int copygroup = type == 0 ? COPY_ARCHIVE : COPY_BACKUP;
	int lock = lock_server(s);
	int count = 0;
	struct object *all = list_objects(s, &count);
	unlock_server(lock);
	s->n_found = s->next_found = 0;
	free(s->found);
	s->found = all;
	for (int i = 0; i < count; i++) {
		struct object *o = &all[i];
		if (o->copygroup == copygroup && (state == STATE_ANY || o->state == state)
			&& matches(fs, o->fs) && matches(hl, o->hl) && matches(ll, o->ll)
			&& (!query->Name || !query->Name[0] || matches(query->Name, o->owner))) {
			if (s->n_found != i)
				all[s->n_found] = *o;
			s->n_found++;
		}
	}
	s->in_query = 1;
	return RC_OK;
}

short tsmGetNextQObj(uint32_t handle, SizedHeader *data)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (!s->in_query)
		return fail(s, RC_BAD_CALL_SEQUENCE, "no query is open");
	if (s->next_found >= s->n_found)
		return RC_FINISHED;
	if (data->Flags < sizeof(QueryResponseBackupData))
		return fail(s, RC_BUFFER_TOO_SMALL, "%u bytes for a %zu byte answer", data->Flags, sizeof(QueryResponseBackupData));
	struct object *o = &s->found[s->next_found++];
	QueryResponseBackupData *r = (QueryResponseBackupData *)data->Handle;
	memset(r, 0, sizeof *r);
	to_utf16(o->fs, r->objName.FileSpace, 1025);
	to_utf16(o->hl, r->objName.HighLevel, 1025);
	to_utf16(o->ll, r->objName.LowLevel, 257);
	r->objName.ObjectType = o->type;
	r->copyGroup = o->copygroup;
	r->objId.HighPart = o->id >> 32;
	r->objId.LowPart = (uint32_t)o->id;
	r->objState = o->state;
	to_date(o->inserted, &r->insDate);
	data->Mask = sizeof *r;
	return RC_MORE_DATA;
}

short tsmEndQuery(uint32_t handle)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (!s->in_query)
		return fail(s, RC_BAD_CALL_SEQUENCE, "no query is open");
	free(s->found);
	s->found = NULL;
	s->n_found = s->next_found = 0;
	s->in_query = 0;
	return RC_OK;
}

short tsmBeginGetData(uint32_t handle, uint8_t mountWait, int getType, HandleRecord *list)
{
	(void)mountWait;
	(void)getType;
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (s->in_txn || s->in_query || s->in_get)
		return fail(s, RC_BAD_CALL_SEQUENCE, "a transaction, query or get is open");
	int n = (int)list->Flags;
	s->get_ids = calloc(n ? n : 1, sizeof *s->get_ids);
	s->get_offsets = calloc(n ? n : 1, sizeof *s->get_offsets);
	s->get_lengths = calloc(n ? n : 1, sizeof *s->get_lengths);
	if (!s->get_ids || !s->get_offsets || !s->get_lengths) {
		end_get(s);
		return RC_IO_ERROR;
	}
	int lock = lock_server(s);
	struct object o;
	for (int i = 0; i < n; i++) {
		s->get_ids[i] = id_value(list->Handle[i]);
		if (list->Parent) {
			s->get_offsets[i] = id_value(list->Parent[i].Start);
			s->get_lengths[i] = id_value(list->Parent[i].End);
		}
		if (read_object(s, s->get_ids[i], &o) != 0) {
			unlock_server(lock);
			short rc = fail(s, RC_NO_MATCH, "object %llu does not exist", (unsigned long long)s->get_ids[i]);
			end_get(s);
			return rc;
		}
	}
	unlock_server(lock);
	s->n_get = n;
	s->in_get = 1;
	return RC_OK;
}

/* Fills the buffer from the open object: more data, or finished with the object. */
static short fill(struct session *s, SizedHeader *data)
{
	size_t want = data->Flags;
	if (!s->get_to_end && s->get_left < want)
		want = (size_t)s->get_left;
	size_t got = want ? fread(data->Handle, 1, want, s->get_data) : 0;
	if (got < want && ferror(s->get_data))
		return fail(s, RC_IO_ERROR, "reading object data: %s", strerror(errno));
	data->Mask = (uint32_t)got;
	if (!s->get_to_end)
		s->get_left -= got;
	if (got == 0 || (!s->get_to_end && s->get_left == 0))
		return RC_FINISHED;
	int c = fgetc(s->get_data);
	if (c == EOF)
		return RC_FINISHED;
	ungetc(c, s->get_data);
	return RC_MORE_DATA;
}

short tsmGetObj(uint32_t handle, TsmObjectId *id, SizedHeader *data)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (!s->in_get || s->get_data || s->next_get >= s->n_get || s->get_ids[s->next_get] != id_value(*id))
		return fail(s, RC_BAD_CALL_SEQUENCE, "object %llu is not the next of the get", (unsigned long long)id_value(*id));
	char path[PATH_MAX + 32];
	int i = s->next_get;
	object_path(s, s->get_ids[i], "dat", path, sizeof path);
	s->get_data = fopen(path, "rb");
	if (!s->get_data)
		return fail(s, RC_NO_MATCH, "%s: %s", path, strerror(errno));
	if (s->get_offsets[i] && fseeko(s->get_data, (off_t)s->get_offsets[i], SEEK_SET) != 0)
		return fail(s, RC_IO_ERROR, "%s: %s", path, strerror(errno));
	s->get_left = s->get_lengths[i];
	s->get_to_end = s->get_lengths[i] == 0;
	return fill(s, data);
}

short tsmGetData(uint32_t handle, SizedHeader *data)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (!s->get_data)
		return fail(s, RC_BAD_CALL_SEQUENCE, "no object is being read");
	return fill(s, data);
}

short tsmEndGetObj(uint32_t handle)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (!s->get_data)
		return fail(s, RC_BAD_CALL_SEQUENCE, "no object is being read");
	fclose(s->get_data);
	s->get_data = NULL;
	s->next_get++;
	return RC_OK;
}

short tsmEndGetData(uint32_t handle)
{
	struct session *s = get_session(handle);
	if (!s || !s->node_dir[0])
		return RC_INVALID_HANDLE;
	if (!s->in_get)
		return fail(s, RC_BAD_CALL_SEQUENCE, "no get is open");
	end_get(s);
	return RC_OK;
}
