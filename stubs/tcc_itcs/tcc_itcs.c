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

/*
 * Signature container, the stand-in's own binary form: "SIGC", detached flag, data (none when detached),
 * signatures: signer id (8), digest of the data and signer id (32), signed attributes, timestamps.
 * Numbers are 4 bytes and strings a 4-byte length and the bytes, in the machine's order.
 */
typedef struct { unsigned char *pData; int DataLength; unsigned char *pResult; int ResultLength; } SignCtx;
typedef struct { char *SignatureFile, *DataFile, *ResultFile; } AttachCtx;
typedef struct { int SignaturesCount; void *pSigners; int SignersLength; } SignInfo;
typedef struct { char uri[128], policy[128]; int64_t time; unsigned cert; } Stamp;
typedef struct { char id[9]; unsigned char digest[32]; unsigned nattr, nts; char attr[8][64]; Stamp ts[8]; } Sig;
typedef struct { unsigned detached, len, nsig; const unsigned char *data; Sig sig[16]; } Container;
typedef struct { const unsigned char *p; size_t n, at; int bad; } Reader;

static const unsigned char *take(Reader *r, size_t n)
{
	if (r->bad || n > r->n - r->at)
	{
		r->bad = 1;
		return NULL;
	}
	r->at += n;
	return r->p + r->at - n;
}

static void get(Reader *r, void *out, size_t n)
{
	const unsigned char *q = take(r, n);
	if (q)
	{
		memcpy(out, q, n);
	}
}

static unsigned get32(Reader *r)
{
	unsigned v = 0;
	get(r, &v, 4);
	return v;
}

static void getstr(Reader *r, char *s, unsigned size)
{
	unsigned n = get32(r);
	const unsigned char *q = n < size ? take(r, n) : NULL;
	if (q)
	{
		memcpy(s, q, n);
	}
	else
	{
		r->bad = 1;
		n = 0;
	}
	s[n] = 0;
}

static void put32(Buf *b, unsigned v)
{
	add(b, &v, 4);
}

static void putstr(Buf *b, const char *s)
{
	put32(b, strlen(s));
	add(b, s, strlen(s));
}

static int64_t filetime(void)
{
	return ((int64_t)time(NULL) + 11644473600LL) * 10000000LL;
}

static int parse(const unsigned char *p, int n, Container *c)
{
	Reader r = { p, p && n > 0 ? n : 0, 0, 0 };
	char magic[4] = "";
	memset(c, 0, sizeof *c);
	get(&r, magic, 4);
	c->detached = get32(&r);
	c->len = get32(&r);
	c->data = take(&r, c->len);
	c->nsig = get32(&r);
	r.bad |= c->nsig > 16;
	for (unsigned i = 0; i < c->nsig && !r.bad; i++)
	{
		Sig *s = &c->sig[i];
		get(&r, s->id, 8);
		get(&r, s->digest, 32);
		s->nattr = get32(&r);
		r.bad |= s->nattr > 8;
		for (unsigned j = 0; j < s->nattr && !r.bad; j++)
		{
			getstr(&r, s->attr[j], 64);
		}
		s->nts = get32(&r);
		r.bad |= s->nts > 8;
		for (unsigned j = 0; j < s->nts && !r.bad; j++)
		{
			getstr(&r, s->ts[j].uri, 128);
			getstr(&r, s->ts[j].policy, 128);
			get(&r, &s->ts[j].time, 8);
			s->ts[j].cert = get32(&r);
		}
	}
	return r.bad || r.at != r.n || memcmp(magic, "SIGC", 4) ? E_FORMAT : 0;
}

static void emit(const Container *c, Buf *b)
{
	add(b, "SIGC", 4);
	put32(b, c->detached);
	put32(b, c->len);
	add(b, c->data, c->len);
	put32(b, c->nsig);
	for (unsigned i = 0; i < c->nsig; i++)
	{
		const Sig *s = &c->sig[i];
		add(b, s->id, 8);
		add(b, s->digest, 32);
		put32(b, s->nattr);
		for (unsigned j = 0; j < s->nattr; j++)
		{
			putstr(b, s->attr[j]);
		}
		put32(b, s->nts);
		for (unsigned j = 0; j < s->nts; j++)
		{
			putstr(b, s->ts[j].uri);
			putstr(b, s->ts[j].policy);
			add(b, &s->ts[j].time, 8);
			put32(b, s->ts[j].cert);
		}
	}
}

/* Whether signature i's digest holds for the container's data. */
static int holds(const Container *c, unsigned i)
{
	unsigned char d[32];
	digest(c->data, c->len, c->sig[i].id, d);
	return !memcmp(d, c->sig[i].digest, 32);
}

int EXT_Sign(Ctx *ctx, SignCtx *sc, void *reserved)
{
	Keys *k = KEYS(ctx);
	Container c = { 0 };
	Buf b = { 0 };
	time_t now = time(NULL);
	if (!k)
	{
		return E_CONTEXT;
	}
	c.len = sc->DataLength > 0 ? sc->DataLength : 0;
	c.data = sc->pData;
	c.nsig = 1;
	memcpy(c.sig[0].id, k->own, 9);
	digest(c.data, c.len, k->own, c.sig[0].digest);
	c.sig[0].nattr = 2;
	strcpy(c.sig[0].attr[0], "content-type=data");
	strftime(c.sig[0].attr[1], 64, "signing-time=%Y%m%d%H%M%SZ", gmtime(&now));
	emit(&c, &b);
	sc->pResult = b.p;
	sc->ResultLength = (int)b.n;
	return 0;
}

/* Every signature's digest must hold; the data comes back in pResult. With view, prints what a dialog would show. */
static int verify(Ctx *ctx, SignCtx *sc, int view, const char *title)
{
	Container c;
	Buf b = { 0 };
	int rc = KEYS(ctx) ? parse(sc->pData, sc->DataLength, &c) : E_CONTEXT;
	if (rc)
	{
		return rc;
	}
	if (view)
	{
		printf("%s\n", title ? title : "");
	}
	for (unsigned i = 0; i < c.nsig; i++)
	{
		int ok = holds(&c, i);
		rc = ok ? rc : E_SIGNATURE;
		if (view)
		{
			printf("  %s: %s\n", c.sig[i].id, ok ? "valid" : "invalid");
		}
	}
	fflush(stdout);
	if (rc)
	{
		return rc;
	}
	add(&b, c.data, c.len);
	sc->pResult = b.p;
	sc->ResultLength = (int)b.n;
	return 0;
}

int EXT_VerifySign(Ctx *ctx, SignCtx *sc, void *reserved)
{
	return verify(ctx, sc, 0, NULL);
}

int EXT_VerifyViewSignResult(Ctx *ctx, SignCtx *sc, const char *title, void *reserved)
{
	return verify(ctx, sc, 1, title);
}

int EXT_GetSignInfo2(SignCtx *sc, SignInfo *info, int errLen, char *err)
{
	Container c;
	Buf b = { 0 };
	if (parse(sc->pData, sc->DataLength, &c))
	{
		return fail(E_FORMAT, err, errLen, "the data is not a signature container", NULL);
	}
	for (unsigned i = 0; i < c.nsig; i++)
	{
		addz(&b, c.sig[i].id);
	}
	add(&b, "", 1);
	info->SignaturesCount = (int)c.nsig;
	return give(&b, &info->pSigners, &info->SignersLength);
}

/* Attached container in SignatureFile: the data to DataFile, the detached container to ResultFile. */
int EXT_DetachSignatureEx(AttachCtx *a, int errLen, char *err)
{
	Buf in = { 0 }, out = { 0 };
	Container c;
	int rc = readfile(a->SignatureFile, &in);
	if (rc)
	{
		return fail(rc, err, errLen, "cannot read the signature file ", a->SignatureFile);
	}
	rc = parse(in.p, in.n, &c);
	if (!rc)
	{
		rc = writefile(a->DataFile, c.data, c.len);
		c.detached = 1;
		c.len = 0;
		emit(&c, &out);
		rc = rc ? rc : writefile(a->ResultFile, out.p, out.n);
	}
	free(in.p);
	free(out.p);
	return rc ? fail(rc, err, errLen, texts[rc], NULL) : 0;
}

/* Detached container in SignatureFile and the data in DataFile: the attached container to ResultFile. */
int EXT_AttachSignatureEx(AttachCtx *a, int errLen, char *err)
{
	Buf in = { 0 }, data = { 0 }, out = { 0 };
	Container c;
	int rc = readfile(a->SignatureFile, &in) || readfile(a->DataFile, &data) ? E_FILE : 0;
	if (rc)
	{
		free(in.p);
		return fail(rc, err, errLen, "cannot read the signature or the data file", NULL);
	}
	if (!(rc = parse(in.p, in.n, &c)))
	{
		c.detached = 0;
		c.data = data.p;
		c.len = data.n;
		emit(&c, &out);
		rc = writefile(a->ResultFile, out.p, out.n);
	}
	free(in.p);
	free(data.p);
	free(out.p);
	return rc ? fail(rc, err, errLen, texts[rc], NULL) : 0;
}

/* Container edits, no context: signedDataSourceType 0 is the container as bytes. Each *ToFile writes its *ToBuffer's bytes. */
typedef struct { int SignatureIndex, TimestampIndex; unsigned Status, CertificateStatus; int64_t Time; } StampResult;

static int load(const unsigned char *d, int n, unsigned type, Container *c)
{
	return type ? E_SOURCE : parse(d, n, c);
}

static int to_buffer(int rc, Buf *b, void **p, int *n)
{
	if (rc)
	{
		free(b->p);
		return rc;
	}
	return give(b, p, n);
}

static int to_file(int rc, Buf *b, const char *path)
{
	rc = rc ? rc : writefile(path, b->p, b->n);
	free(b->p);
	return rc;
}

/* Keeps signature i only, or (keep 0) all but signature i. */
static int extract(const unsigned char *d, int n, unsigned type, int i, int keep, Buf *b)
{
	Container c;
	int rc = load(d, n, type, &c);
	if (!rc && (i < 0 || i >= (int)c.nsig))
	{
		rc = E_INDEX;
	}
	if (!rc)
	{
		if (keep)
		{
			c.sig[0] = c.sig[i];
			c.nsig = 1;
		}
		else
		{
			memmove(&c.sig[i], &c.sig[i + 1], (c.nsig - i - 1) * sizeof c.sig[0]);
			c.nsig--;
		}
		emit(&c, b);
	}
	return rc;
}

static int merge(const unsigned char *d, int n, unsigned type, const unsigned char *d2, int n2, unsigned type2, Buf *b)
{
	Container c, o;
	int rc = load(d, n, type, &c);
	rc = rc ? rc : load(d2, n2, type2, &o);
	if (!rc && (c.detached != o.detached || c.len != o.len || memcmp(c.data, o.data, c.len)))
	{
		rc = E_DATA;
	}
	if (!rc && c.nsig + o.nsig > 16)
	{
		rc = E_FULL;
	}
	if (!rc)
	{
		memcpy(&c.sig[c.nsig], o.sig, o.nsig * sizeof o.sig[0]);
		c.nsig += o.nsig;
		emit(&c, b);
	}
	return rc;
}

static int remove_attribute(const unsigned char *d, int n, unsigned type, int i, int j, Buf *b)
{
	Container c;
	Sig *s;
	int rc = load(d, n, type, &c);
	if (!rc && (i < 0 || i >= (int)c.nsig || j < 0 || j >= (int)c.sig[i].nattr))
	{
		rc = E_INDEX;
	}
	if (!rc)
	{
		s = &c.sig[i];
		memmove(s->attr[j], s->attr[j + 1], (s->nattr - j - 1) * sizeof s->attr[0]);
		s->nattr--;
		emit(&c, b);
	}
	return rc;
}

/* Appends a timestamp to signature i, made by the stand-in itself: time now, the uri, policy and flag given. */
static int add_stamp(const unsigned char *d, int n, unsigned type, unsigned i,
	const char *uri, const char *policy, int cert, Buf *b)
{
	Container c;
	Stamp *s;
	int rc = load(d, n, type, &c);
	if (!rc && i >= c.nsig)
	{
		rc = E_INDEX;
	}
	if (!rc && c.sig[i].nts == 8)
	{
		rc = E_FULL;
	}
	if (!rc)
	{
		s = &c.sig[i].ts[c.sig[i].nts++];
		snprintf(s->uri, sizeof s->uri, "%s", uri ? uri : "");
		snprintf(s->policy, sizeof s->policy, "%s", policy ? policy : "");
		s->time = filetime();
		s->cert = cert != 0;
		emit(&c, b);
	}
	return rc;
}

int EXT_ExtractSingleSignatureAndSaveToBuffer(const unsigned char *d, int n, unsigned type, int i, void **p, int *size)
{
	Buf b = { 0 };
	return to_buffer(extract(d, n, type, i, 1, &b), &b, p, size);
}

int EXT_ExtractSingleSignatureAndSaveToFile(const unsigned char *d, int n, unsigned type, int i, const char *path)
{
	Buf b = { 0 };
	return to_file(extract(d, n, type, i, 1, &b), &b, path);
}

int EXT_DeleteSingleSignatureAndSaveToBuffer(const unsigned char *d, int n, unsigned type, int i, void **p, int *size)
{
	Buf b = { 0 };
	return to_buffer(extract(d, n, type, i, 0, &b), &b, p, size);
}

int EXT_DeleteSingleSignatureAndSaveToFile(const unsigned char *d, int n, unsigned type, int i, const char *path)
{
	Buf b = { 0 };
	return to_file(extract(d, n, type, i, 0, &b), &b, path);
}

int EXT_MergeSignaturesToBuffer(const unsigned char *d, int n, unsigned type,
	const unsigned char *d2, int n2, unsigned type2, void **p, int *size)
{
	Buf b = { 0 };
	return to_buffer(merge(d, n, type, d2, n2, type2, &b), &b, p, size);
}

int EXT_MergeSignaturesToFile(const unsigned char *d, int n, unsigned type,
	const unsigned char *d2, int n2, unsigned type2, const char *path)
{
	Buf b = { 0 };
	return to_file(merge(d, n, type, d2, n2, type2, &b), &b, path);
}

int EXT_RemoveAttributeAndSaveToBuffer(const unsigned char *d, int n, unsigned type, int i, int j, void **p, int *size)
{
	Buf b = { 0 };
	return to_buffer(remove_attribute(d, n, type, i, j, &b), &b, p, size);
}

int EXT_RemoveAttributeAndSaveToFile(const unsigned char *d, int n, unsigned type, int i, int j, const char *path)
{
	Buf b = { 0 };
	return to_file(remove_attribute(d, n, type, i, j, &b), &b, path);
}

int EXT_AddTimeStampAndSaveToBuffer(const unsigned char *d, int n, unsigned type, unsigned i,
	const char *uri, const char *policy, int cert, void **p, int *size)
{
	Buf b = { 0 };
	return to_buffer(add_stamp(d, n, type, i, uri, policy, cert, &b), &b, p, size);
}

int EXT_AddTimeStampAndSaveToFile(const unsigned char *d, int n, unsigned type, unsigned i,
	const char *uri, const char *policy, int cert, const char *path)
{
	Buf b = { 0 };
	return to_file(add_stamp(d, n, type, i, uri, policy, cert, &b), &b, path);
}

/* A result per timestamp: Status 0 when its signature's digest holds, CertificateStatus 0 when the TSA certificate is included. */
int EXT_VerifyTimeStamps(const unsigned char *d, int n, unsigned type, void **results, int *count)
{
	Container c;
	Buf b = { 0 };
	int rc = load(d, n, type, &c);
	if (rc)
	{
		return rc;
	}
	add(&b, "", 0);
	for (unsigned i = 0; i < c.nsig; i++)
	{
		unsigned status = holds(&c, i) ? 0 : 1;
		for (unsigned j = 0; j < c.sig[i].nts; j++)
		{
			StampResult r = { (int)i, (int)j, status, c.sig[i].ts[j].cert ? 0 : 1, c.sig[i].ts[j].time };
			add(&b, &r, sizeof r);
		}
	}
	*results = b.p;
	*count = (int)(b.n / sizeof(StampResult));
	return 0;
}

/* The count, and a multi-string "<uri>;<policy>" per timestamp with its byte size. */
int EXT_GetTimeStampsInfo(const unsigned char *d, int n, unsigned type, void **infos, int *count, int *size)
{
	Container c;
	Buf b = { 0 };
	char info[258];
	int rc = load(d, n, type, &c);
	if (rc)
	{
		return rc;
	}
	*count = 0;
	for (unsigned i = 0; i < c.nsig; i++)
	{
		for (unsigned j = 0; j < c.sig[i].nts; j++, (*count)++)
		{
			snprintf(info, sizeof info, "%s;%s", c.sig[i].ts[j].uri, c.sig[i].ts[j].policy);
			addz(&b, info);
		}
	}
	add(&b, "", 1);
	return give(&b, infos, size);
}

/* Certificates are the text "CERT <id> <name>"; the root of every chain is ROOT. Trust status 1: not trusted. */
#define ROOT "CERT 00000000 Root"
typedef struct { unsigned status; int64_t time; int len; char cert[256]; } Chain;

/* The id of a certificate, or an error when the bytes are not one. */
static int cert_id(const unsigned char *p, int n, char id[9])
{
	if (!p || n < 14 || n > 255 || memcmp(p, "CERT ", 5) || p[13] != ' ')
	{
		return E_CERT;
	}
	snprintf(id, 9, "%.8s", (const char *)p + 5);
	return 0;
}

static unsigned trust(Keys *k, const char *id)
{
	return by_id(k, id) || !strcmp(id, "00000000") ? 0 : 1;
}

/* "<kind> <own id> <own name>" in library memory. */
static int own_text(Ctx *ctx, const char *kind, void **p, int *n)
{
	Keys *k = KEYS(ctx);
	User *u = k ? by_id(k, k->own) : NULL;
	char text[128];
	Buf b = { 0 };
	if (!k)
	{
		return E_CONTEXT;
	}
	add(&b, text, snprintf(text, sizeof text, "%s %s %s", kind, k->own, u ? u->name : ""));
	return give(&b, p, n);
}

int EXT_GetCurrentCertificate(Ctx *ctx, void **p, int *n)
{
	return own_text(ctx, "CERT", p, n);
}

int EXT_CreateNewCertRequest(Ctx *ctx, void **p, int *n)
{
	return !p || !n ? (KEYS(ctx) ? 0 : E_CONTEXT) : own_text(ctx, "REQ", p, n);
}

int EXT_VerifyCertificate(Ctx *ctx, const unsigned char *p, int n, unsigned *status)
{
	Keys *k = KEYS(ctx);
	char id[9];
	int rc = k ? cert_id(p, n, id) : E_CONTEXT;
	if (!rc)
	{
		*status = trust(k, id);
	}
	return rc;
}

/* Prints the certificate in place of the dialog. */
int EXT_ViewEncodedCertificate(Ctx *ctx, const unsigned char *p, int n)
{
	char id[9];
	int rc = KEYS(ctx) ? cert_id(p, n, id) : E_CONTEXT;
	if (!rc)
	{
		printf("Certificate: %.*s\n", n, (const char *)p);
		fflush(stdout);
	}
	return rc;
}

/* The chain: the certificate, then the root; its status is the certificate's, checked now. */
int EXT_CreateCertChain(Ctx *ctx, const unsigned char *p, int n, unsigned options, void **chain)
{
	Keys *k = KEYS(ctx);
	char id[9];
	Chain *ch;
	int rc = k ? cert_id(p, n, id) : E_CONTEXT;
	if (rc)
	{
		return rc;
	}
	ch = calloc(1, sizeof *ch);
	ch->status = trust(k, id);
	ch->time = filetime();
	ch->len = n;
	memcpy(ch->cert, p, n);
	*chain = ch;
	return 0;
}

int EXT_CloseCertChain(void *chain)
{
	free(chain);
	return 0;
}

int EXT_CertChainCommonInfo(Chain *ch, unsigned *status, int64_t *time, int *count)
{
	if (!ch)
	{
		return E_ARG;
	}
	*status = ch->status;
	*time = ch->time;
	*count = 2;
	return 0;
}

/* Element i's status and a copy of its certificate in library memory; no CRL. */
int EXT_CertChainElement(Chain *ch, int i, unsigned *status, void **cert, int *certSize, void **crl, int *crlSize)
{
	Buf b = { 0 };
	if (!ch)
	{
		return E_ARG;
	}
	if (i < 0 || i > 1)
	{
		return E_INDEX;
	}
	*status = i ? 0 : ch->status;
	add(&b, i ? ROOT : ch->cert, i ? strlen(ROOT) : (size_t)ch->len);
	*crl = NULL;
	*crlSize = 0;
	return give(&b, cert, certSize);
}

/* Encrypted form: "ENCR", sender id (8), receiver count (4), receiver ids (8 each), the data under the keystream. */
typedef struct
{
	unsigned char *pInputData; int InputDataLength; unsigned char *pOutputData; int OutputDataLength;
	char *pReceivers; int ReceiversLength;
} CryptoCtx;

/* The stand-in's plain keystream, seeded by the sender id; applying it twice gives the data back. */
static void keystream(const char *sender, unsigned char *p, size_t n)
{
	uint64_t s = 0x9e3779b97f4a7c15ULL;
	for (int i = 0; i < 8; i++)
	{
		s = (s ^ (unsigned char)sender[i]) * 0x100000001b3ULL;
	}
	for (size_t i = 0; i < n; i++)
	{
		s ^= s << 13;
		s ^= s >> 7;
		s ^= s << 17;
		p[i] ^= (unsigned char)(s >> 24);
	}
}

/* Reads the sender, the receivers and where the data starts. */
static int open_crypt(CryptoCtx *cc, char sender[9], unsigned *count, const unsigned char **ids, Reader *r)
{
	char magic[4] = "";
	r->p = cc->pInputData;
	r->n = cc->pInputData && cc->InputDataLength > 0 ? cc->InputDataLength : 0;
	get(r, magic, 4);
	get(r, sender, 8);
	sender[8] = 0;
	*count = get32(r);
	*ids = take(r, (size_t)*count * 8);
	return r->bad || memcmp(magic, "ENCR", 4) ? E_CRYPT : 0;
}

int EXT_Encrypt(Ctx *ctx, CryptoCtx *cc, void *reserved)
{
	Keys *k = KEYS(ctx);
	const char *p = cc->pReceivers, *end = p ? p + cc->ReceiversLength : p;
	unsigned count = 0;
	Buf b = { 0 };
	if (!k)
	{
		return E_CONTEXT;
	}
	add(&b, "ENCR", 4);
	add(&b, k->own, 8);
	put32(&b, 0);
	for (; p < end && *p; p += strlen(p) + 1, count++)
	{
		if (!by_id(k, p))
		{
			free(b.p);
			return E_USER;
		}
		add(&b, p, 8);
	}
	if (!count)
	{
		free(b.p);
		return E_RECEIVER;
	}
	memcpy(b.p + 12, &count, 4);
	add(&b, cc->pInputData, cc->InputDataLength > 0 ? cc->InputDataLength : 0);
	keystream(k->own, b.p + 16 + count * 8, b.n - 16 - count * 8);
	return give(&b, (void **)&cc->pOutputData, &cc->OutputDataLength);
}

/* The own id must be a receiver; the output is the data. */
int EXT_Decrypt(Ctx *ctx, CryptoCtx *cc, void *reserved)
{
	Keys *k = KEYS(ctx);
	Reader r = { 0 };
	char sender[9];
	unsigned count, i;
	const unsigned char *ids;
	Buf b = { 0 };
	int rc = k ? open_crypt(cc, sender, &count, &ids, &r) : E_CONTEXT;
	if (rc)
	{
		return rc;
	}
	for (i = 0; i < count && memcmp(ids + i * 8, k->own, 8); i++)
	{
	}
	if (i == count)
	{
		return E_NOTRECEIVER;
	}
	add(&b, r.p + r.at, r.n - r.at);
	keystream(sender, b.p, b.n);
	return give(&b, (void **)&cc->pOutputData, &cc->OutputDataLength);
}

int EXT_GetReceivers(Ctx *ctx, CryptoCtx *cc)
{
	Reader r = { 0 };
	char sender[9], id[9];
	unsigned count;
	const unsigned char *ids;
	Buf b = { 0 };
	int rc = KEYS(ctx) ? open_crypt(cc, sender, &count, &ids, &r) : E_CONTEXT;
	if (rc)
	{
		return rc;
	}
	for (unsigned i = 0; i < count; i++)
	{
		snprintf(id, sizeof id, "%.8s", (const char *)ids + i * 8);
		addz(&b, id);
	}
	add(&b, "", 1);
	return give(&b, (void **)&cc->pReceivers, &cc->ReceiversLength);
}

/* Transport module: envelopes are files "ENVELOPE <sender> <receiver> <file name>\n<contents>"; queues are mftp/<id>/. */
typedef struct { char *SourceFile, *ReceiverId, *EnvelopeFile; } PackCtx;
typedef struct { char *EnvelopeFile, *TargetFolder; } UnpackCtx;

static int mftp_running;

/* The receiver and file name of an envelope, and where its contents start. */
static int envelope(const Buf *b, char receiver[9], char name[256], size_t *body)
{
	const char *nl = b->p ? memchr(b->p, '\n', b->n) : NULL;
	char head[300];
	if (!nl || nl - (const char *)b->p >= (int)sizeof head)
	{
		return E_ENVELOPE;
	}
	snprintf(head, sizeof head, "%.*s", (int)(nl - (const char *)b->p), (const char *)b->p);
	*body = nl - (const char *)b->p + 1;
	return sscanf(head, "ENVELOPE %*8s %8s %255[^\n]", receiver, name) != 2 || strchr(name, '/') ? E_ENVELOPE : 0;
}

int EXT_CallMftp(Ctx *ctx, void *parentWindow, void *unused, int errLen, char *err)
{
	if (!KEYS(ctx))
	{
		return fail(E_CONTEXT, err, errLen, "the user context is not open", NULL);
	}
	mftp_running = 1;
	return 0;
}

int EXT_CloseMftp(Ctx *ctx, void *unused, int errLen, char *err)
{
	if (!KEYS(ctx))
	{
		return fail(E_CONTEXT, err, errLen, "the user context is not open", NULL);
	}
	if (!mftp_running)
	{
		return fail(E_MFTP, err, errLen, "the transport module was not started", NULL);
	}
	mftp_running = 0;
	return 0;
}

int EXT_PackEnvelope(Ctx *ctx, PackCtx *pc, void *reserved)
{
	Keys *k = KEYS(ctx);
	Buf in = { 0 }, out = { 0 };
	char head[300];
	const char *name;
	int rc = !k ? E_CONTEXT : !by_id(k, pc->ReceiverId) ? E_USER : readfile(pc->SourceFile, &in);
	if (!rc)
	{
		name = strrchr(pc->SourceFile, '/');
		add(&out, head, snprintf(head, sizeof head, "ENVELOPE %s %s %.255s\n", k->own, pc->ReceiverId,
			name ? name + 1 : pc->SourceFile));
		add(&out, in.p, in.n);
		rc = writefile(pc->EnvelopeFile, out.p, out.n);
	}
	free(in.p);
	free(out.p);
	return rc;
}

/* Moves each envelope of the folder to mftp/<receiver>/. */
int EXT_SendEnvelope(Ctx *ctx, const char *folder)
{
	DIR *d;
	struct dirent *e;
	char from[4096], to[4096], receiver[9], name[256];
	size_t body;
	int rc = !KEYS(ctx) ? E_CONTEXT : !mftp_running ? E_MFTP : 0;
	if (rc || !folder || !(d = opendir(folder)))
	{
		return rc ? rc : E_FILE;
	}
	mkdir("mftp", 0777);
	while (!rc && (e = readdir(d)))
	{
		Buf b = { 0 };
		snprintf(from, sizeof from, "%s/%s", folder, e->d_name);
		if (e->d_name[0] == '.')
		{
			continue;
		}
		rc = readfile(from, &b);
		rc = rc ? rc : envelope(&b, receiver, name, &body);
		free(b.p);
		if (!rc)
		{
			snprintf(to, sizeof to, "mftp/%s", receiver);
			mkdir(to, 0777);
			snprintf(to, sizeof to, "mftp/%s/%s", receiver, e->d_name);
			rc = rename(from, to) ? E_FILE : 0;
		}
	}
	closedir(d);
	return rc;
}

/* Moves the own user's envelopes from mftp/<own id>/ to outFolder; their names as a multi-string. */
int EXT_GetReceivedEnvelope(Ctx *ctx, const char *outFolder, unsigned flags, void **names, int *size)
{
	Keys *k = KEYS(ctx);
	DIR *d;
	struct dirent *e;
	char queue[32], from[4096], to[4096];
	Buf b = { 0 };
	int rc = !k ? E_CONTEXT : !mftp_running ? E_MFTP : 0;
	if (rc)
	{
		return rc;
	}
	snprintf(queue, sizeof queue, "mftp/%s", k->own);
	add(&b, "", 0);
	if ((d = opendir(queue)))
	{
		while (!rc && (e = readdir(d)))
		{
			snprintf(from, sizeof from, "%s/%s", queue, e->d_name);
			snprintf(to, sizeof to, "%s/%s", outFolder ? outFolder : ".", e->d_name);
			if (e->d_name[0] != '.')
			{
				rc = rename(from, to) ? E_FILE : 0;
				addz(&b, e->d_name);
			}
		}
		closedir(d);
	}
	add(&b, "", 1);
	return to_buffer(rc, &b, names, size);
}

/* Writes the envelope's file into TargetFolder; the envelope must be for the own user. */
int EXT_UnpackEnvelope(Ctx *ctx, UnpackCtx *uc, void *reserved)
{
	Keys *k = KEYS(ctx);
	Buf b = { 0 };
	char receiver[9], name[256], path[4096];
	size_t body;
	int rc = k ? readfile(uc->EnvelopeFile, &b) : E_CONTEXT;
	rc = rc ? rc : envelope(&b, receiver, name, &body);
	if (!rc && strcmp(receiver, k->own))
	{
		rc = E_NOTRECEIVER;
	}
	if (!rc)
	{
		snprintf(path, sizeof path, "%s/%s", uc->TargetFolder ? uc->TargetFolder : ".", name);
		rc = writefile(path, b.p + body, b.n - body);
	}
	free(b.p);
	return rc;
}
