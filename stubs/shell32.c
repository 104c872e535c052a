/* A stand-in for the Windows shell on Linux: libshell32.so, which CydeNix.dll.config maps SHELL32.DLL
   and KERNEL32.DLL to. It answers only the calls that CydeNix makes. The Send To folder is the folder
   that the environment variable SENDTO names; an ID list is one item that holds a full path; a drop
   copies the file into a folder entry, or runs an executable entry on it. */
#include <dirent.h>
#include <fcntl.h>
#include <iconv.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int32_t HRESULT;
#define S_OK 0
#define S_FALSE 1
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
static const GUID IID_IShellFolder = {0x000214E6, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IDataObject = {0x0000010E, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IDropTarget = {0x00000122, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

typedef struct { int32_t x, y; } POINTL;
typedef struct { uint32_t type, offset; } STRRET; /* the type, then the union from byte 4 */
typedef struct { void *icon; int index; uint32_t attributes; char name[260], type[80]; } SHFILEINFOA;

int GdiplusStartup(uintptr_t *token, const void *input, void *output);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
int GdipBitmapSetPixel(void *bitmap, int x, int y, uint32_t argb);
int GdipCreateHICONFromBitmap(void *bitmap, void **icon);
int GdipDisposeImage(void *image);
extern char **environ;

/* Every COM object: its vtable, a reference count, the path it stands for, and an enumerator's names. */
typedef struct Object {
	void *const *vtbl;
	int refs;
	char path[4096];
	struct dirent **names;
	int count, next;
} Object;

static void *const folder_vtbl[12], *const malloc_vtbl[6], *const enum_vtbl[4], *const data_vtbl[3], *const drop_vtbl[7];

static Object *make(void *const *vtbl, const char *path)
{
	Object *object = calloc(1, sizeof *object);
	object->vtbl = vtbl;
	object->refs = 1;
	snprintf(object->path, sizeof object->path, "%s", path);
	return object;
}

static uint32_t Release(Object *self)
{
	if (--self->refs > 0)
		return self->refs;
	while (self->count > 0)
		free(self->names[--self->count]);
	free(self->names);
	free(self);
	return 0;
}

static void *make_id(const char *path)
{
	uint16_t size = 2 + strlen(path) + 1, end = 0;
	char *id = malloc(size + 2);
	memcpy(id, &size, 2);
	memcpy(id + 2, path, size - 2);
	memcpy(id + size, &end, 2);
	return id;
}

static const char *id_path(const void *id) { return (const char *)id + 2; }

static void Free(Object *self, void *memory) { free(memory); }

/* 1 for a folder (or a link to one), 2 for an executable file, 0 for anything else. */
static int kind(const char *path)
{
	struct stat st;
	if (stat(path, &st) != 0)
		return 0;
	if (S_ISDIR(st.st_mode))
		return 1;
	return S_ISREG(st.st_mode) && access(path, X_OK) == 0 ? 2 : 0;
}

static HRESULT ParseDisplayName(Object *self, void *owner, void *context, const uint16_t *name, uint32_t *eaten,
	void **id, uint32_t *attributes)
{
	char path[4096], *in = (char *)name, *out = path;
	size_t in_left = 0, out_left = sizeof path - 1;
	struct stat st;
	*id = NULL;
	if (name == NULL)
		return E_FAIL;
	while (name[in_left])
		++in_left;
	in_left *= 2;
	iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
	size_t converted = iconv(utf8, &in, &in_left, &out, &out_left);
	iconv_close(utf8);
	*out = 0;
	if (converted == (size_t)-1 || stat(path, &st) != 0)
		return E_FAIL;
	*id = make_id(path);
	return S_OK;
}

static int visible(const struct dirent *entry) { return entry->d_name[0] != '.'; }

static int by_name(const struct dirent **a, const struct dirent **b) { return strcmp((*a)->d_name, (*b)->d_name); }

static HRESULT EnumObjects(Object *self, void *owner, uint32_t flags, Object **result)
{
	*result = make(enum_vtbl, self->path);
	(*result)->count = scandir(self->path, &(*result)->names, visible, by_name);
	if ((*result)->count >= 0)
		return S_OK;
	(*result)->count = 0;
	Release(*result);
	*result = NULL;
	return E_FAIL;
}

static HRESULT BindToObject(Object *self, const void *id, void *context, const GUID *iid, void **result)
{
	const char *path = id_path(id);
	*result = NULL;
	if (memcmp(iid, &IID_IShellFolder, sizeof *iid) == 0 && kind(path) == 1)
		*result = make(folder_vtbl, path);
	else if (memcmp(iid, &IID_IDataObject, sizeof *iid) == 0)
		*result = make(data_vtbl, path);
	else if (memcmp(iid, &IID_IDropTarget, sizeof *iid) == 0)
		*result = make(drop_vtbl, path);
	return *result ? S_OK : E_NOINTERFACE;
}

/* The name is the path's last part, the parsing name (0x8000) the whole path: both lie in the ID list. */
static HRESULT GetDisplayNameOf(Object *self, const void *id, uint32_t flags, STRRET *name)
{
	const char *path = id_path(id), *slash = strrchr(path, '/');
	name->type = 1;
	name->offset = 2 + ((flags & 0x8000) || slash == NULL ? 0 : slash + 1 - path);
	return S_OK;
}

static HRESULT Next(Object *self, uint32_t wanted, void **ids, uint32_t *fetched)
{
	char path[8192];
	uint32_t count = 0;
	for (; count < wanted && self->next < self->count; ++count) {
		snprintf(path, sizeof path, "%s/%s", self->path, self->names[self->next++]->d_name);
		ids[count] = make_id(path);
	}
	if (fetched)
		*fetched = count;
	return count == wanted ? S_OK : S_FALSE;
}

static HRESULT DragEnter(Object *self, Object *data, uint32_t keys, POINTL point, uint32_t *effect)
{
	*effect = kind(self->path) ? *effect & 1 : 0;
	return S_OK;
}

static HRESULT DragLeave(Object *self) { return S_OK; }

static int copy(const char *from, const char *to)
{
	char buffer[65536];
	ssize_t count = 0;
	int in = open(from, O_RDONLY), out = open(to, O_WRONLY | O_CREAT | O_TRUNC, 0644);
	while (in >= 0 && out >= 0 && (count = read(in, buffer, sizeof buffer)) > 0 && write(out, buffer, count) == count)
		;
	int done = in >= 0 && out >= 0 && count == 0;
	if (in >= 0)
		close(in);
	if (out >= 0)
		close(out);
	return done;
}

/* A folder gets a copy of the file under its own name; an executable runs on the file's path, waited for. */
static HRESULT Drop(Object *self, Object *data, uint32_t keys, POINTL point, uint32_t *effect)
{
	char target[8192];
	const char *slash = strrchr(data->path, '/');
	char *argv[] = {self->path, data->path, NULL};
	pid_t child;
	int status;
	switch (kind(self->path)) {
	case 1:
		snprintf(target, sizeof target, "%s/%s", self->path, slash ? slash + 1 : data->path);
		if (copy(data->path, target))
			return S_OK;
		break;
	case 2:
		if (posix_spawn(&child, self->path, NULL, NULL, argv, environ) == 0 && waitpid(child, &status, 0) == child)
			return S_OK;
		break;
	}
	*effect = 0;
	return E_FAIL;
}

static void *const folder_vtbl[12] = {[2] = Release, [3] = ParseDisplayName, [4] = EnumObjects,
	[5] = BindToObject, [11] = GetDisplayNameOf};
static void *const malloc_vtbl[6] = {[2] = Release, [5] = Free};
static void *const enum_vtbl[4] = {[2] = Release, [3] = Next};
static void *const data_vtbl[3] = {[2] = Release};
static void *const drop_vtbl[7] = {[2] = Release, [3] = DragEnter, [5] = DragLeave, [6] = Drop};

HRESULT SHGetDesktopFolder(Object **result)
{
	*result = make(folder_vtbl, "");
	return S_OK;
}

HRESULT SHGetMalloc(Object **result)
{
	*result = make(malloc_vtbl, "");
	return S_OK;
}

/* Only CSIDL_SENDTO (9), and only while SENDTO names a folder. */
HRESULT SHGetSpecialFolderLocation(void *owner, int folder, void **id)
{
	const char *sendTo = getenv("SENDTO");
	*id = folder == 9 && sendTo != NULL ? make_id(sendTo) : NULL;
	return *id ? S_OK : E_FAIL;
}

/* The icon (flags 0x100) is a 16x16 one-colour bitmap made with libgdiplus. */
uintptr_t SHGetFileInfoA(const char *path, uint32_t attributes, SHFILEINFOA *info, uint32_t size, uint32_t flags)
{
	static uintptr_t token;
	const struct { uint32_t version; void *debug; int noThread, noCodecs; } input = {1, NULL, 0, 0};
	void *bitmap = NULL;
	memset(info, 0, size);
	if (access(path, F_OK) != 0 || !(flags & 0x100) || (token == 0 && GdiplusStartup(&token, &input, NULL) != 0)
		|| GdipCreateBitmapFromScan0(16, 16, 0, 0x26200A, NULL, &bitmap) != 0)
		return 0;
	for (int y = 0; y < 16; ++y)
		for (int x = 0; x < 16; ++x)
			GdipBitmapSetPixel(bitmap, x, y, 0xFF3A6EA5);
	int status = GdipCreateHICONFromBitmap(bitmap, &info->icon);
	GdipDisposeImage(bitmap);
	return status == 0;
}

char *lstrcpynA(char *destination, const char *source, int length)
{
	if (length > 0) {
		strncpy(destination, source, length - 1);
		destination[length - 1] = 0;
	}
	return destination;
}
