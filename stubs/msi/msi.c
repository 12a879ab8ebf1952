/* Stand-in for Windows Installer's msi.dll, which these machines lack: only the exports that
   WiX DTF's Session indexer and Session.Log call. Properties live in memory for the process;
   a logged record's field 0 is printed to standard output. Built as libmsi.so beside each
   assembly, where Mono's DllImport("msi.dll") finds it. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

struct property { WCHAR *name, *value; struct property *next; };
static struct property *properties;

struct record { int handle; unsigned int fields; WCHAR **values; struct record *next; };
static struct record *records;
static int next_handle = 2; /* 1 is the session's */

static size_t wide_length(const WCHAR *s)
{
	size_t n = 0;
	while (s && s[n])
		n++;
	return n;
}

static WCHAR *wide_copy(const WCHAR *s)
{
	size_t size = (wide_length(s) + 1) * sizeof(WCHAR);
	WCHAR *copy = calloc(1, size);
	if (s)
		memcpy(copy, s, size);
	return copy;
}

static struct property *find_property(const WCHAR *name)
{
	struct property *p = properties;
	size_t length = wide_length(name);
	while (p && (wide_length(p->name) != length || memcmp(p->name, name, length * sizeof(WCHAR))))
		p = p->next;
	return p;
}

static struct record **find_record(int handle)
{
	struct record **r = &records;
	while (*r && (*r)->handle != handle)
		r = &(*r)->next;
	return r;
}

int MsiGetMode(int install, unsigned int mode)
{
	return 0;
}

unsigned int MsiGetPropertyW(int install, const WCHAR *name, WCHAR *buffer, unsigned int *size)
{
	static const WCHAR empty[1];
	struct property *p = find_property(name);
	const WCHAR *value = p ? p->value : empty;
	size_t length = wide_length(value);
	if (*size <= length)
	{
		*size = length;
		return 234; /* ERROR_MORE_DATA */
	}
	memcpy(buffer, value, length * sizeof(WCHAR));
	buffer[length] = 0;
	*size = length;
	return 0;
}

unsigned int MsiSetPropertyW(int install, const WCHAR *name, const WCHAR *value)
{
	struct property *p = find_property(name);
	if (!p)
	{
		p = calloc(1, sizeof *p);
		p->name = wide_copy(name);
		p->next = properties;
		properties = p;
	}
	free(p->value);
	p->value = wide_copy(value);
	return 0;
}

int MsiCreateRecord(unsigned int fields)
{
	struct record *r = calloc(1, sizeof *r);
	r->handle = next_handle++;
	r->fields = fields;
	r->values = calloc(fields + 1, sizeof(WCHAR *));
	r->next = records;
	records = r;
	return r->handle;
}

unsigned int MsiRecordGetFieldCount(int handle)
{
	struct record *r = *find_record(handle);
	return r ? r->fields : (unsigned int)-1;
}

unsigned int MsiRecordSetStringW(int handle, unsigned int field, const WCHAR *value)
{
	struct record *r = *find_record(handle);
	if (!r)
		return 6; /* ERROR_INVALID_HANDLE */
	if (field > r->fields)
		return 87; /* ERROR_INVALID_PARAMETER */
	free(r->values[field]);
	r->values[field] = wide_copy(value);
	return 0;
}

unsigned int MsiCloseHandle(int handle)
{
	struct record **link = find_record(handle), *r = *link;
	if (r)
	{
		*link = r->next;
		for (unsigned int i = 0; i <= r->fields; i++)
			free(r->values[i]);
		free(r->values);
		free(r);
	}
	return 0;
}

/* Prints the record's field 0 as UTF-8. */
int MsiProcessMessage(int install, unsigned int type, int handle)
{
	struct record *r = *find_record(handle);
	char *in = (char *)(r ? r->values[0] : NULL);
	size_t in_left = wide_length((WCHAR *)in) * sizeof(WCHAR), out_left = in_left * 2;
	char *text = calloc(1, out_left + 1), *out = text;
	iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
	iconv(utf8, &in, &in_left, &out, &out_left);
	iconv_close(utf8);
	puts(text);
	free(text);
	fflush(stdout);
	return 1; /* IDOK */
}
