/*
 * Stand-in of tcc_itcs.dll, the host's native crypto, key, certificate and transport library, which can't be had
 * here. Plain own code that lets NativeApi run: its digest, keystream, signature container, certificates and
 * envelopes are its own simple forms, not real cryptography. Built by gcc into a file named tcc_itcs.dll.
 * The node folder is the current directory: "keyset" (line 1 "<own id> <password>", then a line per user
 * "<id>;<name>;<alias>[;<alias>...]") and "mftp/<id>/" (envelopes waiting for user <id>).
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

enum
{
	E_KEYSET = 1, E_PASSWORD, E_CONTEXT, E_SIZE, E_USER, E_FORMAT, E_SIGNATURE, E_FILE, E_INDEX, E_SOURCE,
	E_DATA, E_CERT, E_ARG, E_RECEIVER, E_NOTRECEIVER, E_CRYPT, E_MFTP, E_DISTRIB, E_FULL, E_ENVELOPE, E_COUNT
};

static const char *texts[E_COUNT] =
{
	NULL, "key set not found", "access to the key set denied", "user context is not open", "buffer too small",
	"unknown user or alias", "not a signature container", "signature does not verify", "file cannot be read or written",
	"index out of range", "unknown signed data source type", "containers hold different data", "not a certificate",
	"invalid argument", "no receivers given", "own user is not a receiver", "not encrypted data",
	"transport module is not running", "not a key set distributive", "too many entries", "not an envelope"
};

typedef struct { const char *pProviderError; void *pCryptoProvider; } Ctx;
typedef struct { char *KeysFolder; } PathNames;
typedef struct { char id[9], name[57], aliases[246]; } User;
typedef struct { char own[9], password[128]; int n; User user[64]; } Keys;
typedef struct { unsigned char *p; size_t n; } Buf;

#define KEYS(c) ((c) ? (Keys *)(c)->pCryptoProvider : NULL)

/* Appends n bytes; the block is always allocated, so an empty result is still library memory. */
static void add(Buf *b, const void *s, size_t n)
{
	b->p = realloc(b->p, b->n + n + 1);
	if (n)
	{
		memcpy(b->p + b->n, s, n);
	}
	b->n += n;
}

static void addz(Buf *b, const char *s)
{
	add(b, s, strlen(s) + 1);
}

static int give(Buf *b, void **p, int *n)
{
	*p = b->p;
	*n = (int)b->n;
	return 0;
}

/* Writes the reason into a caller's error buffer and returns the code. */
static int fail(int rc, char *err, int len, const char *why, const char *what)
{
	if (err && len > 0)
	{
		snprintf(err, len, "%s%s", why, what ? what : "");
	}
	return rc;
}

static int readfile(const char *path, Buf *b)
{
	FILE *f = path ? fopen(path, "rb") : NULL;
	char chunk[4096];
	size_t n;
	if (!f)
	{
		return E_FILE;
	}
	add(b, "", 0);
	while ((n = fread(chunk, 1, sizeof chunk, f)) > 0)
	{
		add(b, chunk, n);
	}
	fclose(f);
	return 0;
}

static int writefile(const char *path, const void *p, size_t n)
{
	FILE *f = path ? fopen(path, "wb") : NULL;
	int ok = f && fwrite(p, 1, n, f) == n;
	if (f && fclose(f))
	{
		ok = 0;
	}
	return ok ? 0 : E_FILE;
}

static void mix(uint64_t h[4], const void *data, size_t n)
{
	const unsigned char *p = data;
	for (size_t i = 0; i < n; i++)
	{
		for (int k = 0; k < 4; k++)
		{
			h[k] = (h[k] ^ p[i]) * 0x100000001b3ULL + (h[(k + 1) & 3] >> 29);
		}
	}
}

/* The stand-in's own 32-byte digest of the data and a signer id ("" for none). */
static void digest(const void *data, size_t n, const char *id, unsigned char out[32])
{
	uint64_t h[4] = { 0xcbf29ce484222325ULL, 0x6a09e667f3bcc908ULL, 0x9e3779b97f4a7c15ULL, 0x510e527fade682d1ULL };
	mix(h, data, n);
	mix(h, &n, sizeof n);
	mix(h, id, strlen(id) + 1);
	memcpy(out, h, 32);
}

static void chomp(char *s)
{
	s[strcspn(s, "\r\n")] = 0;
}

/* Copies the alias at *p into out and moves past it; 0 at the end of the list. */
static int next_alias(const char **p, char out[246])
{
	size_t m = strcspn(*p, ";");
	if (!**p)
	{
		return 0;
	}
	snprintf(out, 246, "%.*s", (int)m, *p);
	*p += m + ((*p)[m] == ';');
	return 1;
}

/* Reads a key set or a distributive: line 1 "<own id> <password>", then the users. */
static int load_keys(const char *path, Keys *k)
{
	FILE *f = fopen(path, "r");
	char line[512];
	int rc = 0;
	if (!f)
	{
		return E_KEYSET;
	}
	memset(k, 0, sizeof *k);
	if (!fgets(line, sizeof line, f) || (chomp(line), strcspn(line, " ") != 8 || line[8] != ' '))
	{
		rc = E_DISTRIB;
	}
	else
	{
		snprintf(k->own, sizeof k->own, "%.8s", line);
		snprintf(k->password, sizeof k->password, "%s", line + 9);
	}
	while (!rc && k->n < 64 && fgets(line, sizeof line, f))
	{
		User *u = &k->user[k->n];
		char *name, *aliases;
		chomp(line);
		name = strchr(line, ';');
		aliases = name ? strchr(name + 1, ';') : NULL;
		if (aliases && name - line == 8)
		{
			snprintf(u->id, sizeof u->id, "%.8s", line);
			snprintf(u->name, sizeof u->name, "%.*s", (int)(aliases - name - 1), name + 1);
			snprintf(u->aliases, sizeof u->aliases, "%s", aliases + 1);
			k->n++;
		}
	}
	fclose(f);
	return rc;
}

static User *by_id(Keys *k, const char *id)
{
	for (int i = 0; id && i < k->n; i++)
	{
		if (!strcmp(k->user[i].id, id))
		{
			return &k->user[i];
		}
	}
	return NULL;
}

static int has_alias(User *u, const char *alias)
{
	const char *p = u->aliases;
	char a[246];
	while (alias && next_alias(&p, a))
	{
		if (!strcmp(a, alias))
		{
			return 1;
		}
	}
	return 0;
}

void EXT_GetErrorDefinition(int code, char *buf, int *size)
{
	const char *text = code > 0 && code < E_COUNT ? texts[code] : NULL;
	if (!text)
	{
		*size = 0;
	}
	else if (!buf)
	{
		*size = (int)strlen(text) + 1;
	}
	else
	{
		snprintf(buf, *size, "%s", text);
	}
}

void *EXT_AllocMemory(int n)
{
	return malloc(n > 0 ? n : 1);
}

int EXT_FreeMemory(void *p, int n)
{
	if (p && n > 0)
	{
		memset(p, 0, n);
	}
	free(p);
	return 0;
}

/* Checks the distributive and copies it to <KeysFolder>/keyset; an existing key set stays unless Overwrite (1). */
int EXT_UnpackDistribKeySet(const char *path, PathNames *names, unsigned flags, unsigned errSize, char *err)
{
	Keys k;
	Buf b = { 0 };
	char target[4096];
	int rc = path ? load_keys(path, &k) : E_KEYSET;
	if (rc == E_KEYSET)
	{
		return fail(E_FILE, err, errSize, "cannot read the distributive ", path);
	}
	if (rc)
	{
		return fail(rc, err, errSize, "line 1 is not '<8-character id> <password>' in ", path);
	}
	snprintf(target, sizeof target, "%s/keyset", names && names->KeysFolder ? names->KeysFolder : ".");
	if (!(flags & 1) && access(target, F_OK) == 0)
	{
		return 0;
	}
	rc = readfile(path, &b);
	if (!rc)
	{
		rc = writefile(target, b.p, b.n);
	}
	free(b.p);
	return rc ? fail(rc, err, errSize, "cannot write ", target) : 0;
}

int EXT_InitCrypt(const char *password, int passwordLength, Ctx *ctx)
{
	Keys *k = malloc(sizeof *k);
	int rc = load_keys("keyset", k);
	if (!rc && strcmp(k->password, password ? password : ""))
	{
		rc = E_PASSWORD;
	}
	ctx->pProviderError = rc == E_PASSWORD ? "wrong password" : NULL;
	if (rc)
	{
		free(k);
		return rc;
	}
	ctx->pCryptoProvider = k;
	return 0;
}

void EXT_CloseCrypt(Ctx *ctx)
{
	if (ctx)
	{
		free(ctx->pCryptoProvider);
		ctx->pCryptoProvider = NULL;
	}
}

int EXT_DuplicateContext(Ctx *source, Ctx *copy)
{
	Keys *k = KEYS(source);
	if (!k)
	{
		return E_CONTEXT;
	}
	copy->pProviderError = NULL;
	copy->pCryptoProvider = memcpy(malloc(sizeof *k), k, sizeof *k);
	return 0;
}

/* Random does not depend on the context. */
int EXT_GenRandom(Ctx *ctx, unsigned char *buf, int n)
{
	FILE *f = fopen("/dev/urandom", "rb");
	int ok = f && fread(buf, 1, n, f) == (size_t)n;
	if (f)
	{
		fclose(f);
	}
	return ok ? 0 : E_FILE;
}

int EXT_HashData(Ctx *ctx, const unsigned char *data, int n, unsigned char *hash, int *hashSize)
{
	if (!KEYS(ctx))
	{
		return E_CONTEXT;
	}
	if (hash && *hashSize < 32)
	{
		return E_SIZE;
	}
	if (hash)
	{
		digest(data, n, "", hash);
	}
	*hashSize = 32;
	return 0;
}

int EXT_GetOwnID(Ctx *ctx, char *id)
{
	Keys *k = KEYS(ctx);
	if (!k)
	{
		return E_CONTEXT;
	}
	memcpy(id, k->own, 9);
	return 0;
}

int EXT_GetUserIDList(Ctx *ctx, void **p, int *n)
{
	Keys *k = KEYS(ctx);
	Buf b = { 0 };
	if (!k)
	{
		return E_CONTEXT;
	}
	for (int i = 0; i < k->n; i++)
	{
		addz(&b, k->user[i].id);
	}
	add(&b, "", 1);
	return give(&b, p, n);
}

/* Writes the first alias (246 bytes at most) and the name (57) of an id. */
int EXT_GetUserAlias(Ctx *ctx, const char *id, char *alias, char *name)
{
	Keys *k = KEYS(ctx);
	User *u = k ? by_id(k, id) : NULL;
	const char *p = u ? u->aliases : NULL;
	if (!u)
	{
		return k ? E_USER : E_CONTEXT;
	}
	if (!next_alias(&p, alias))
	{
		*alias = 0;
	}
	snprintf(name, 57, "%s", u->name);
	return 0;
}

/* Writes the id (9 bytes) and the name (57) of the first user with the alias. */
int EXT_GetUserID(Ctx *ctx, const char *alias, char *id, char *name)
{
	Keys *k = KEYS(ctx);
	for (int i = 0; k && i < k->n; i++)
	{
		if (has_alias(&k->user[i], alias))
		{
			memcpy(id, k->user[i].id, 9);
			snprintf(name, 57, "%s", k->user[i].name);
			return 0;
		}
	}
	return k ? E_USER : E_CONTEXT;
}

int EXT_GetUserAliasListByID(Ctx *ctx, const char *id, void **p, int *n)
{
	Keys *k = KEYS(ctx);
	User *u = k ? by_id(k, id) : NULL;
	const char *at = u ? u->aliases : NULL;
	char alias[246];
	Buf b = { 0 };
	if (!u)
	{
		return k ? E_USER : E_CONTEXT;
	}
	while (next_alias(&at, alias))
	{
		addz(&b, alias);
	}
	add(&b, "", 1);
	return give(&b, p, n);
}

int EXT_GetUserIDListByAlias(Ctx *ctx, const char *alias, void **p, int *n)
{
	Keys *k = KEYS(ctx);
	Buf b = { 0 };
	if (!k)
	{
		return E_CONTEXT;
	}
	for (int i = 0; i < k->n; i++)
	{
		if (has_alias(&k->user[i], alias))
		{
			addz(&b, k->user[i].id);
		}
	}
	if (!b.p)
	{
		return E_USER;
	}
	add(&b, "", 1);
	return give(&b, p, n);
}
