/*
 * Stand-in for the registry functions of advapi32.dll that AlternateRegistryKey calls. It reads
 * the store that Microsoft.Win32.Registry keeps under Mono: the machine store in
 * $MONO_REGISTRY_PATH (else /etc/mono/registry), the current user's in ~/.mono/registry; each
 * key is a folder, its values are in values.xml. Key and value names match without regard to
 * case. Only string, expand-string, int and qword values are read, as the program's paths need.
 */
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_MORE_DATA 234
#define REG_SZ 1
#define REG_EXPAND_SZ 2
#define REG_DWORD 4
#define REG_QWORD 11
#define MAX_HANDLES 1024

static const char *hives[] = { "ClassesRoot", "CurrentUser", "LocalMachine", "Users",
	"PerformanceData", "CurrentConfig", "DynData" };
static char *handles[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* The folder of a predefined HKEY or of a handle this library gave out, or NULL. */
static char *key_folder(uintptr_t key)
{
	char buffer[4096];
	if (key >= 0x80000000u && key <= 0x80000006u) {
		const char *hive = hives[key - 0x80000000u];
		if (key == 0x80000001u)
			snprintf(buffer, sizeof buffer, "%s/.mono/registry/%s", getenv("HOME") ? getenv("HOME") : "", hive);
		else
			snprintf(buffer, sizeof buffer, "%s/%s", getenv("MONO_REGISTRY_PATH") ? getenv("MONO_REGISTRY_PATH") : "/etc/mono/registry", hive);
		return strdup(buffer);
	}
	if (key == 0 || key > MAX_HANDLES)
		return NULL;
	pthread_mutex_lock(&lock);
	char *folder = handles[key - 1] ? strdup(handles[key - 1]) : NULL;
	pthread_mutex_unlock(&lock);
	return folder;
}

/* Appends to folder the entry of that folder whose name is name, in any case; 0 when none. */
static int find_entry(char **folder, const char *name, size_t length)
{
	DIR *dir = opendir(*folder);
	struct dirent *entry;
	int found = 0;
	while (dir && !found && (entry = readdir(dir)) != NULL) {
		if (strlen(entry->d_name) == length && strncasecmp(entry->d_name, name, length) == 0) {
			char *joined = malloc(strlen(*folder) + length + 2);
			sprintf(joined, "%s/%s", *folder, entry->d_name);
			free(*folder);
			*folder = joined;
			found = 1;
		}
	}
	if (dir)
		closedir(dir);
	return found;
}

int RegOpenKeyEx(uint32_t key, const char *subkey, uint32_t options, uint32_t sam, intptr_t *result)
{
	char *folder = key_folder(key);
	struct stat info;
	if (folder == NULL)
		return ERROR_INVALID_HANDLE;
	for (const char *part = subkey; *part; ) {
		size_t length = strcspn(part, "\\");
		if (length > 0 && !find_entry(&folder, part, length)) {
			free(folder);
			return ERROR_FILE_NOT_FOUND;
		}
		part += length + (part[length] == '\\');
	}
	if (stat(folder, &info) != 0 || !S_ISDIR(info.st_mode)) {
		free(folder);
		return ERROR_FILE_NOT_FOUND;
	}
	pthread_mutex_lock(&lock);
	int slot = 0;
	while (slot < MAX_HANDLES && handles[slot])
		slot++;
	if (slot < MAX_HANDLES)
		handles[slot] = folder;
	pthread_mutex_unlock(&lock);
	if (slot == MAX_HANDLES) {
		free(folder);
		return ERROR_NOT_SUPPORTED;
	}
	*result = slot + 1;
	return ERROR_SUCCESS;
}

int RegCloseKey(intptr_t key)
{
	int error = ERROR_INVALID_HANDLE;
	pthread_mutex_lock(&lock);
	if (key > 0 && key <= MAX_HANDLES && handles[key - 1]) {
		free(handles[key - 1]);
		handles[key - 1] = NULL;
		error = ERROR_SUCCESS;
	}
	pthread_mutex_unlock(&lock);
	return error;
}

/* Replaces the XML escapes in text, in place. */
static void unescape(char *text)
{
	static const char *escapes[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" },
		{ "&quot;", "\"" }, { "&apos;", "'" } };
	char *out = text;
	while (*text) {
		size_t i = 0;
		while (i < 5 && strncmp(text, escapes[i][0], strlen(escapes[i][0])) != 0)
			i++;
		if (i < 5) {
			*out++ = escapes[i][1][0];
			text += strlen(escapes[i][0]);
		} else
			*out++ = *text++;
	}
	*out = 0;
}

/* The attribute's value within the tag [tag, end), unescaped and newly allocated, or NULL. */
static char *attribute(const char *tag, const char *end, const char *name)
{
	char pattern[32];
	snprintf(pattern, sizeof pattern, "%s=\"", name);
	for (const char *at = strstr(tag, pattern); at && at < end; at = strstr(at + 1, pattern)) {
		if (at[-1] == ' ' || at[-1] == '\n' || at[-1] == '\t') {
			at += strlen(pattern);
			char *value = strndup(at, strcspn(at, "\""));
			unescape(value);
			return value;
		}
	}
	return NULL;
}

/* UTF-16 to UTF-8, newly allocated. */
static char *utf16_to_utf8(const uint16_t *text)
{
	size_t length = 0;
	while (text[length])
		length++;
	char *out = malloc(length * 3 + 1), *p = out;
	for (size_t i = 0; i < length; i++) {
		uint32_t c = text[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < length)
			c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
		if (c < 0x80)
			*p++ = (char) c;
		else if (c < 0x800) {
			*p++ = (char) (0xC0 | c >> 6);
			*p++ = (char) (0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			*p++ = (char) (0xE0 | c >> 12);
			*p++ = (char) (0x80 | (c >> 6 & 0x3F));
			*p++ = (char) (0x80 | (c & 0x3F));
		} else {
			*p++ = (char) (0xF0 | c >> 18);
			*p++ = (char) (0x80 | (c >> 12 & 0x3F));
			*p++ = (char) (0x80 | (c >> 6 & 0x3F));
			*p++ = (char) (0x80 | (c & 0x3F));
		}
	}
	*p = 0;
	return out;
}

/* UTF-8 to UTF-16 with its terminating null, newly allocated; *bytes is its size. */
static uint16_t *utf8_to_utf16(const char *text, int *bytes)
{
	const unsigned char *s = (const unsigned char *) text;
	uint16_t *out = malloc((strlen(text) + 1) * sizeof *out), *p = out;
	while (*s) {
		uint32_t c = *s++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
		while (more-- > 0 && (*s & 0xC0) == 0x80)
			c = c << 6 | (*s++ & 0x3F);
		if (c >= 0x10000) {
			*p++ = (uint16_t) (0xD800 + ((c - 0x10000) >> 10));
			*p++ = (uint16_t) (0xDC00 + ((c - 0x10000) & 0x3FF));
		} else
			*p++ = (uint16_t) c;
	}
	*p++ = 0;
	*bytes = (int) ((p - out) * sizeof *out);
	return out;
}

static char *read_file(const char *path)
{
	FILE *file = fopen(path, "rb");
	if (file == NULL)
		return NULL;
	fseek(file, 0, SEEK_END);
	long size = ftell(file);
	rewind(file);
	char *text = malloc(size + 1);
	text[fread(text, 1, size, file)] = 0;
	fclose(file);
	return text;
}

/* Finds the value in values.xml: its type and unescaped text, newly allocated. */
static int find_value(const char *xml, const char *wanted, char **type, char **text)
{
	for (const char *tag = strstr(xml, "<value "); tag; tag = strstr(tag + 1, "<value ")) {
		const char *end = strchr(tag, '>');
		if (end == NULL)
			break;
		char *name = attribute(tag, end, "name");
		int match = name && strcasecmp(name, wanted) == 0;
		free(name);
		if (match) {
			*type = attribute(tag, end, "type");
			const char *close = end[-1] == '/' ? end + 1 : strstr(end, "</value>");
			*text = strndup(end + 1, close ? (size_t) (close - end - 1) : 0);
			unescape(*text);
			return 1;
		}
	}
	return 0;
}

int RegQueryValueEx(intptr_t key, const uint16_t *valueName, intptr_t reserved, int *kind, void *data, int *dataBytes)
{
	char *folder = key_folder((uintptr_t) key), *xml, *type = NULL, *text = NULL;
	if (folder == NULL)
		return ERROR_INVALID_HANDLE;
	char path[4096];
	snprintf(path, sizeof path, "%s/values.xml", folder);
	free(folder);
	static const uint16_t defaultName[1] = { 0 };
	char *name = utf16_to_utf8(valueName ? valueName : defaultName);
	xml = read_file(path);
	int found = xml && find_value(xml, name, &type, &text);
	free(name);
	free(xml);
	if (!found)
		return ERROR_FILE_NOT_FOUND;

	int error = ERROR_SUCCESS, size = 0;
	void *value = NULL;
	int32_t number;
	int64_t wide;
	if (type && (strcmp(type, "string") == 0 || strcmp(type, "expand") == 0)) {
		*kind = strcmp(type, "string") == 0 ? REG_SZ : REG_EXPAND_SZ;
		value = utf8_to_utf16(text, &size);
	} else if (type && strcmp(type, "int") == 0) {
		*kind = REG_DWORD;
		number = (int32_t) strtol(text, NULL, 10);
		value = malloc(sizeof number);
		memcpy(value, &number, sizeof number);
		size = sizeof number;
	} else if (type && strcmp(type, "qword") == 0) {
		*kind = REG_QWORD;
		wide = strtoll(text, NULL, 10);
		value = malloc(sizeof wide);
		memcpy(value, &wide, sizeof wide);
		size = sizeof wide;
	} else
		error = ERROR_NOT_SUPPORTED;
	if (error == ERROR_SUCCESS) {
		if (data == NULL || *dataBytes < size)
			error = ERROR_MORE_DATA;
		else
			memcpy(data, value, size);
		*dataBytes = size;
	}
	free(value);
	free(type);
	free(text);
	return error;
}
