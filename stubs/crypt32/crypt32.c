/* STAND-IN: Windows' crypt32.dll (the certificate store), which can't be had here: the five calls that Win32.cs declares
 * and DecryptTo makes, as libcrypt32.so for Mono's DllImport("crypt32.dll"). The current user's MY store is the folder
 * ~/.config/crypt32/My that the card's registration (stubs/VirtualCard/register.sh) writes: for each certificate <name>.cer
 * (DER) and <name>.prop, UTF-8 lines "subject=", "container=", "provider=", "provtype=", "keyspec=", "friendlyname=" holding
 * the subject as Windows writes it and the properties the card's CSP gives the certificate.
 * Build: gcc -shared -fPIC -o libcrypt32.so crypt32.c */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CERT_FIND_SUBJECT_STR 0x00080007
#define CERT_KEY_PROV_INFO_PROP_ID 2
#define CERT_FRIENDLY_NAME_PROP_ID 11

typedef uint16_t WCHAR;

typedef struct {
	uint32_t dwCertEncodingType;
	uint8_t *pbCertEncoded;
	uint32_t cbCertEncoded;
	void *pCertInfo;
	void *hCertStore;
} CERT_CONTEXT;

typedef struct {
	WCHAR *pwszContainerName;
	WCHAR *pwszProvName;
	uint32_t dwProvType;
	uint32_t dwFlags;
	uint32_t cProvParam;
	void *rgProvParam;
	uint32_t dwKeySpec;
} CRYPT_KEY_PROV_INFO;

typedef struct {
	CERT_CONTEXT context;
	WCHAR *subject, *container, *provider, *friendlyName;
	uint32_t provType, keySpec;
} CERT;

static size_t wlen(const WCHAR *s)
{
	size_t n = 0;
	while (s[n]) n++;
	return n;
}

/* UTF-8 to UTF-16, NUL-terminated */
static WCHAR *widen(const char *s)
{
	WCHAR *w = calloc(strlen(s) * 2 + 1, sizeof(WCHAR)), *p = w;
	const unsigned char *u = (const unsigned char *)s;
	while (*u) {
		uint32_t c = *u++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more) c &= 0x3F >> more;
		for (; more && (*u & 0xC0) == 0x80; more--) c = (c << 6) | (*u++ & 0x3F);
		if (c >= 0x10000) {
			c -= 0x10000;
			*p++ = 0xD800 | (c >> 10);
			c = 0xDC00 | (c & 0x3FF);
		}
		*p++ = (WCHAR)c;
	}
	return w;
}

static WCHAR fold(WCHAR c)
{
	return c >= 'A' && c <= 'Z' ? c + 32 : c;
}

static int contains(const WCHAR *text, const WCHAR *part)
{
	for (; *text; text++) {
		size_t i = 0;
		while (part[i] && text[i] && fold(text[i]) == fold(part[i])) i++;
		if (!part[i]) return 1;
	}
	return !*part;
}

static void release(CERT *cert)
{
	if (!cert) return;
	free(cert->context.pbCertEncoded);
	free(cert->subject);
	free(cert->container);
	free(cert->provider);
	free(cert->friendlyName);
	free(cert);
}

/* <dir>/<name>.prop and <dir>/<name>.cer */
static CERT *load(const char *dir, const char *prop)
{
	char path[4096], line[4096];
	snprintf(path, sizeof path, "%s/%s", dir, prop);
	FILE *f = fopen(path, "r");
	if (!f) return NULL;
	CERT *cert = calloc(1, sizeof(CERT));
	while (fgets(line, sizeof line, f)) {
		line[strcspn(line, "\r\n")] = 0;
		char *value = strchr(line, '=');
		if (!value) continue;
		*value++ = 0;
		if (!strcmp(line, "subject")) cert->subject = widen(value);
		else if (!strcmp(line, "container")) cert->container = widen(value);
		else if (!strcmp(line, "provider")) cert->provider = widen(value);
		else if (!strcmp(line, "friendlyname")) cert->friendlyName = widen(value);
		else if (!strcmp(line, "provtype")) cert->provType = (uint32_t)strtoul(value, NULL, 10);
		else if (!strcmp(line, "keyspec")) cert->keySpec = (uint32_t)strtoul(value, NULL, 10);
	}
	fclose(f);
	strcpy(path + strlen(path) - 5, ".cer");
	f = fopen(path, "rb");
	if (f) {
		fseek(f, 0, SEEK_END);
		long size = ftell(f);
		rewind(f);
		cert->context.pbCertEncoded = malloc(size > 0 ? size : 1);
		cert->context.cbCertEncoded = (uint32_t)fread(cert->context.pbCertEncoded, 1, size > 0 ? size : 0, f);
		fclose(f);
	}
	if (!cert->subject || !cert->context.cbCertEncoded) {
		release(cert);
		return NULL;
	}
	cert->context.dwCertEncodingType = 1; /* X509_ASN_ENCODING */
	return cert;
}

/* the current user's MY store */
void *CertOpenStore(const char *storeProvider, uint32_t encodingType, void *cryptProv, uint32_t flags, const void *name)
{
	const char *home = getenv("HOME");
	char *dir = malloc(4096);
	snprintf(dir, 4096, "%s/.config/crypt32/My", home ? home : "");
	DIR *d = opendir(dir);
	if (!d) {
		free(dir);
		return NULL;
	}
	closedir(d);
	return dir;
}

int CertCloseStore(void *store, uint32_t flags)
{
	free(store);
	return 1;
}

/* CERT_FIND_SUBJECT_STR: the first certificate whose subject holds the string, case-insensitively */
void *CertFindCertificateInStore(void *store, uint32_t encodingType, uint32_t findFlags, uint32_t findType, const WCHAR *find,
	void *prevContext)
{
	if (!store || findType != CERT_FIND_SUBJECT_STR) return NULL;
	DIR *d = opendir(store);
	if (!d) return NULL;
	CERT *found = NULL;
	struct dirent *e;
	while (!found && (e = readdir(d))) {
		size_t n = strlen(e->d_name);
		if (n < 6 || strcmp(e->d_name + n - 5, ".prop")) continue;
		found = load(store, e->d_name);
		if (found && !contains(found->subject, find)) {
			release(found);
			found = NULL;
		}
	}
	closedir(d);
	if (found) found->context.hCertStore = store;
	return found;
}

int CertFreeCertificateContext(void *context)
{
	release(context);
	return 1;
}

/* the size first (data NULL), then the data */
int CertGetCertificateContextProperty(void *context, uint32_t propId, void *data, uint32_t *size)
{
	CERT *cert = context;
	uint32_t needed;
	if (propId == CERT_KEY_PROV_INFO_PROP_ID && cert->container && cert->provider) {
		size_t container = (wlen(cert->container) + 1) * sizeof(WCHAR), provider = (wlen(cert->provider) + 1) * sizeof(WCHAR);
		needed = (uint32_t)(sizeof(CRYPT_KEY_PROV_INFO) + container + provider);
		if (data && *size >= needed) {
			CRYPT_KEY_PROV_INFO *info = data;
			memset(info, 0, sizeof *info);
			info->pwszContainerName = (WCHAR *)(info + 1);
			info->pwszProvName = (WCHAR *)((char *)info->pwszContainerName + container);
			memcpy(info->pwszContainerName, cert->container, container);
			memcpy(info->pwszProvName, cert->provider, provider);
			info->dwProvType = cert->provType;
			info->dwKeySpec = cert->keySpec;
		}
	} else if (propId == CERT_FRIENDLY_NAME_PROP_ID && cert->friendlyName) {
		needed = (uint32_t)((wlen(cert->friendlyName) + 1) * sizeof(WCHAR));
		if (data && *size >= needed) memcpy(data, cert->friendlyName, needed);
	} else {
		return 0;
	}
	int enough = !data || *size >= needed;
	*size = needed;
	return enough;
}
