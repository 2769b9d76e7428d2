/*
 * Stand-in for pmx, the product's native media engine (pmx.dll, called by 017 PmxSharp), as a
 * plain C library for Linux (libpmx.so). It decodes, encodes and encrypts nothing: it moves
 * payloads unchanged between UDP ports and the application.
 *
 * - Handles (root, participant, session, async object) are pointers; inputs and outputs are ids
 *   (from 1; 0xFFFFFFFF is "none") unique within a root.
 * - An RTP session binds its local RTP and RTCP ports (sessions naming the same local pair share
 *   the sockets) and sends to its remote pair once it has one.
 * - A datagram arriving on a session's RTP port goes to the session's input for its SSRC (bytes
 *   8-11 of the RTP header), or to its input that takes any SSRC, and from there, unchanged, to
 *   every output connected to that input: a data output hands it to the application's callback,
 *   an RTP output sends it as one datagram to its session's remote RTP port. Data pushed into a
 *   data input goes the same way.
 * - A data output fed from an RTP video input reports caps with the size and frame rate of the
 *   matching entry (by the input's index in its session) of the last video source request (VSR)
 *   sent on that session.
 * - VSRs travel as RTCP APP packets named "PVSR": sender SSRC, then MSI, the number of entries,
 *   and per entry payload type, 1 byte reserved, max width, max height, 2 bytes reserved, min
 *   bitrate and frame rate in thousandths (all big-endian). Key unit requests travel as RTCP PLI.
 * - Callbacks run on the root's receive thread (or the caller's, for pushed data) while the root
 *   is locked; the lock is recursive, so a callback may call back into the root.
 */
#include <arpa/inet.h>
#include <math.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define ID_NONE 0xFFFFFFFFu
#define MAX_VSR_ENTRIES 16
#define MEDIA_TYPE_VIDEO 1

typedef struct {
	uint8_t pt;
	uint16_t max_width;
	uint16_t max_height;
	uint32_t min_bps;
	float fps;
} pmx_vsr_entry;

typedef void (*pmx_data_cb)(void *ud, uint32_t output_id, const uint8_t *data, int size, uint64_t ts_ns, const char *caps);
typedef void (*pmx_key_unit_cb)(void *ud, uint32_t input_id);
typedef void (*pmx_vsr_cb)(void *ud, uint32_t ssrc, uint32_t msi, const pmx_vsr_entry *entries, int num_entries);

typedef struct pmx_root pmx_root;

typedef struct pmx_sock {
	int rtp_port;
	int fd_rtp, fd_rtcp;
	int refs;
	struct pmx_sock *next;
} pmx_sock;

typedef struct pmx_participant {
	pmx_root *root;
	struct pmx_participant *next;
} pmx_participant;

typedef struct pmx_session {
	pmx_root *root;
	pmx_participant *participant;
	int is_rtp;
	pmx_sock *sock;
	int has_remote;
	struct sockaddr_in remote_rtp, remote_rtcp;
	int num_inputs;
	pmx_vsr_cb vsr_cb;
	void *vsr_ud;
	pmx_vsr_entry last_vsr[MAX_VSR_ENTRIES];
	int num_last_vsr;
	struct pmx_session *next;
} pmx_session;

typedef struct pmx_input {
	uint32_t id;
	pmx_session *session;
	int index;
	int media_type;
	int has_ssrc;
	uint32_t ssrc;
	char *caps;
	pmx_key_unit_cb key_unit_cb;
	void *key_unit_ud;
	struct pmx_input *next;
} pmx_input;

typedef struct pmx_output {
	uint32_t id;
	pmx_session *session;
	int has_ssrc;
	uint32_t ssrc;
	char *caps;
	uint32_t input_id;
	pmx_data_cb data_cb;
	void *data_ud;
	struct pmx_output *next;
} pmx_output;

struct pmx_root {
	pthread_mutex_t lock;
	pthread_t thread;
	volatile int running;
	uint32_t next_id;
	struct timespec start;
	pmx_sock *socks;
	pmx_participant *participants;
	pmx_session *sessions;
	pmx_input *inputs;
	pmx_output *outputs;
};

typedef struct {
	int done;
} pmx_async_obj;

/* --- helpers --------------------------------------------------------------------------------- */

#define UNLINK(head, type, item)                              \
	do {                                                      \
		type **pp_ = &(head);                                 \
		while (*pp_ && *pp_ != (item)) pp_ = &(*pp_)->next;   \
		if (*pp_) *pp_ = (item)->next;                        \
	} while (0)

static pmx_async_obj *completed(void)
{
	pmx_async_obj *a = calloc(1, sizeof *a);
	a->done = 1;
	return a;
}

static uint64_t running_time_ns(pmx_root *root)
{
	struct timespec now;
	clock_gettime(CLOCK_MONOTONIC, &now);
	return (uint64_t)(now.tv_sec - root->start.tv_sec) * 1000000000u + (uint64_t)now.tv_nsec - (uint64_t)root->start.tv_nsec;
}

static pmx_input *find_input(pmx_root *root, uint32_t id)
{
	pmx_input *i = root->inputs;
	while (i && i->id != id) i = i->next;
	return i;
}

static pmx_output *find_output(pmx_root *root, uint32_t id)
{
	pmx_output *o = root->outputs;
	while (o && o->id != id) o = o->next;
	return o;
}

static void put_be16(uint8_t *p, uint16_t v) { p[0] = v >> 8; p[1] = v; }
static void put_be32(uint8_t *p, uint32_t v) { p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v; }
static uint16_t get_be16(const uint8_t *p) { return (uint16_t)(p[0] << 8 | p[1]); }
static uint32_t get_be32(const uint8_t *p) { return (uint32_t)p[0] << 24 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 8 | p[3]; }

static void send_to(pmx_session *s, const struct sockaddr_in *to, int rtcp, const uint8_t *data, int size)
{
	if (!s->sock || !s->has_remote)
		return;
	sendto(rtcp ? s->sock->fd_rtcp : s->sock->fd_rtp, data, (size_t)size, 0, (const struct sockaddr *)to, sizeof *to);
}

/* "N/D" for a frame rate such as 30, 7.5 or 1.875. */
static void fraction(float fps, char *out, size_t len)
{
	for (int d = 1; d <= 1000; d++) {
		double n = fps * d;
		if (fabs(n - floor(n + 0.5)) < 1e-3) {
			snprintf(out, len, "%d/%d", (int)floor(n + 0.5), d);
			return;
		}
	}
	snprintf(out, len, "%d/1", (int)fps);
}

/* Hands one buffer from an input to every output connected to it. */
static void deliver(pmx_root *root, pmx_input *in, const uint8_t *data, int size, const char *pushed_caps)
{
	uint64_t ts = running_time_ns(root);
	for (pmx_output *o = root->outputs, *next; o; o = next) {
		next = o->next;
		if (o->input_id != in->id)
			continue;
		if (o->session->is_rtp) {
			send_to(o->session, &o->session->remote_rtp, 0, data, size);
			continue;
		}
		if (!o->data_cb)
			continue;
		char caps[512];
		snprintf(caps, sizeof caps, "%s", pushed_caps ? pushed_caps : o->caps);
		pmx_session *s = in->session;
		if (s->is_rtp && in->media_type == MEDIA_TYPE_VIDEO && in->index < s->num_last_vsr) {
			const pmx_vsr_entry *e = &s->last_vsr[in->index];
			char rate[32];
			fraction(e->fps, rate, sizeof rate);
			size_t used = strlen(caps);
			snprintf(caps + used, sizeof caps - used, ",width=(int)%u,height=(int)%u,framerate=(fraction)%s",
				e->max_width, e->max_height, rate);
		}
		o->data_cb(o->data_ud, o->id, data, size, ts, caps);
	}
}

static void on_rtp(pmx_root *root, pmx_sock *sock, const uint8_t *data, int size)
{
	int has_ssrc = size >= 12 && (data[0] >> 6) == 2;
	uint32_t ssrc = has_ssrc ? get_be32(data + 8) : 0;
	for (pmx_session *s = root->sessions; s; s = s->next) {
		if (s->sock != sock)
			continue;
		pmx_input *match = NULL;
		for (pmx_input *i = root->inputs; i; i = i->next) {
			if (i->session != s)
				continue;
			if (i->has_ssrc && has_ssrc && i->ssrc == ssrc) {
				match = i;
				break;
			}
			if (!i->has_ssrc && !match)
				match = i;
		}
		if (match)
			deliver(root, match, data, size, NULL);
	}
}

static void on_vsr(pmx_root *root, pmx_sock *sock, const uint8_t *p, int len)
{
	if (len < 20)
		return;
	uint32_t ssrc = get_be32(p + 4), msi = get_be32(p + 12);
	int n = (int)get_be32(p + 16);
	if (n < 0 || n > MAX_VSR_ENTRIES || len < 20 + 16 * n)
		return;
	pmx_vsr_entry entries[MAX_VSR_ENTRIES];
	for (int k = 0; k < n; k++) {
		const uint8_t *e = p + 20 + 16 * k;
		entries[k].pt = e[0];
		entries[k].max_width = get_be16(e + 2);
		entries[k].max_height = get_be16(e + 4);
		entries[k].min_bps = get_be32(e + 8);
		entries[k].fps = get_be32(e + 12) / 1000.0f;
	}
	for (pmx_session *s = root->sessions, *next; s; s = next) {
		next = s->next;
		if (s->sock == sock && s->vsr_cb)
			s->vsr_cb(s->vsr_ud, ssrc, msi, entries, n);
	}
}

static void on_pli(pmx_root *root, pmx_sock *sock, uint32_t media_ssrc)
{
	for (pmx_output *o = root->outputs, *next; o; o = next) {
		next = o->next;
		if (o->session->sock != sock || !o->has_ssrc || o->ssrc != media_ssrc)
			continue;
		pmx_input *in = find_input(root, o->input_id);
		if (in && in->key_unit_cb)
			in->key_unit_cb(in->key_unit_ud, in->id);
	}
}

static void on_rtcp(pmx_root *root, pmx_sock *sock, const uint8_t *data, int size)
{
	while (size >= 8 && (data[0] >> 6) == 2) {
		int len = (get_be16(data + 2) + 1) * 4;
		if (len > size)
			return;
		if (data[1] == 204 && len >= 12 && memcmp(data + 8, "PVSR", 4) == 0)
			on_vsr(root, sock, data, len);
		else if (data[1] == 206 && (data[0] & 0x1f) == 1 && len >= 12)
			on_pli(root, sock, get_be32(data + 8));
		data += len;
		size -= len;
	}
}

static void *receive_loop(void *arg)
{
	pmx_root *root = arg;
	struct pollfd *fds = NULL;
	int cap = 0;
	uint8_t buf[65536];
	while (root->running) {
		int n = 0;
		pthread_mutex_lock(&root->lock);
		for (pmx_sock *k = root->socks; k; k = k->next) {
			if (n + 2 > cap) {
				cap = cap ? cap * 2 : 16;
				fds = realloc(fds, sizeof *fds * (size_t)cap);
			}
			fds[n++] = (struct pollfd){ .fd = k->fd_rtp, .events = POLLIN };
			fds[n++] = (struct pollfd){ .fd = k->fd_rtcp, .events = POLLIN };
		}
		pthread_mutex_unlock(&root->lock);
		if (poll(fds, (nfds_t)n, 20) <= 0)
			continue;
		pthread_mutex_lock(&root->lock);
		for (int i = 0; i < n; i++) {
			if (!(fds[i].revents & POLLIN))
				continue;
			for (pmx_sock *k = root->socks; k; k = k->next) {
				if (k->fd_rtp != fds[i].fd && k->fd_rtcp != fds[i].fd)
					continue;
				ssize_t got;
				while ((got = recv(fds[i].fd, buf, sizeof buf, MSG_DONTWAIT)) >= 0) {
					if (fds[i].fd == k->fd_rtp)
						on_rtp(root, k, buf, (int)got);
					else
						on_rtcp(root, k, buf, (int)got);
				}
				break;
			}
		}
		pthread_mutex_unlock(&root->lock);
	}
	free(fds);
	return NULL;
}

static int bind_udp(const char *ip, int port)
{
	struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons((uint16_t)port) };
	int fd = socket(AF_INET, SOCK_DGRAM, 0), one = 1;
	if (fd < 0)
		return -1;
	setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
	if (inet_pton(AF_INET, ip, &addr.sin_addr) != 1 || bind(fd, (struct sockaddr *)&addr, sizeof addr) != 0) {
		close(fd);
		return -1;
	}
	return fd;
}

static void release_sock(pmx_root *root, pmx_sock *sock)
{
	if (!sock || --sock->refs > 0)
		return;
	UNLINK(root->socks, pmx_sock, sock);
	close(sock->fd_rtp);
	close(sock->fd_rtcp);
	free(sock);
}

static void free_input(pmx_root *root, pmx_input *in)
{
	UNLINK(root->inputs, pmx_input, in);
	for (pmx_output *o = root->outputs; o; o = o->next)
		if (o->input_id == in->id)
			o->input_id = ID_NONE;
	free(in->caps);
	free(in);
}

static void free_output(pmx_root *root, pmx_output *out)
{
	UNLINK(root->outputs, pmx_output, out);
	free(out->caps);
	free(out);
}

static void free_session(pmx_root *root, pmx_session *s)
{
	for (pmx_output *o = root->outputs, *next; o; o = next) {
		next = o->next;
		if (o->session == s)
			free_output(root, o);
	}
	for (pmx_input *i = root->inputs, *next; i; i = next) {
		next = i->next;
		if (i->session == s)
			free_input(root, i);
	}
	UNLINK(root->sessions, pmx_session, s);
	release_sock(root, s->sock);
	free(s);
}

static void free_participant(pmx_root *root, pmx_participant *p)
{
	for (pmx_session *s = root->sessions, *next; s; s = next) {
		next = s->next;
		if (s->participant == p)
			free_session(root, s);
	}
	UNLINK(root->participants, pmx_participant, p);
	free(p);
}

static pmx_session *create_session(pmx_participant *p, int is_rtp)
{
	pmx_root *root = p->root;
	pmx_session *s = calloc(1, sizeof *s);
	s->root = root;
	s->participant = p;
	s->is_rtp = is_rtp;
	pthread_mutex_lock(&root->lock);
	s->next = root->sessions;
	root->sessions = s;
	pthread_mutex_unlock(&root->lock);
	return s;
}

static void *remove_session(pmx_participant *p, pmx_session *s)
{
	pmx_root *root = p->root;
	pthread_mutex_lock(&root->lock);
	free_session(root, s);
	pthread_mutex_unlock(&root->lock);
	return completed();
}

static uint32_t add_input(pmx_session *s, int media_type, int has_ssrc, uint32_t ssrc, const char *caps)
{
	pmx_root *root = s->root;
	pmx_input *in = calloc(1, sizeof *in);
	pthread_mutex_lock(&root->lock);
	in->id = root->next_id++;
	in->session = s;
	in->index = s->num_inputs++;
	in->media_type = media_type;
	in->has_ssrc = has_ssrc;
	in->ssrc = ssrc;
	in->caps = caps ? strdup(caps) : NULL;
	in->next = root->inputs;
	root->inputs = in;
	pthread_mutex_unlock(&root->lock);
	return in->id;
}

static uint32_t add_output(pmx_session *s, int has_ssrc, uint32_t ssrc, const char *caps)
{
	pmx_root *root = s->root;
	pmx_output *out = calloc(1, sizeof *out);
	pthread_mutex_lock(&root->lock);
	out->id = root->next_id++;
	out->session = s;
	out->has_ssrc = has_ssrc;
	out->ssrc = ssrc;
	out->caps = caps ? strdup(caps) : NULL;
	out->input_id = ID_NONE;
	/* Appended, so outputs are served in the order they were added. */
	pmx_output **pp = &root->outputs;
	while (*pp) pp = &(*pp)->next;
	*pp = out;
	pthread_mutex_unlock(&root->lock);
	return out->id;
}

/* --- root ------------------------------------------------------------------------------------ */

void *pmx_root_new(void)
{
	pmx_root *root = calloc(1, sizeof *root);
	pthread_mutexattr_t attr;
	pthread_mutexattr_init(&attr);
	pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
	pthread_mutex_init(&root->lock, &attr);
	pthread_mutexattr_destroy(&attr);
	root->next_id = 1;
	clock_gettime(CLOCK_MONOTONIC, &root->start);
	root->running = 1;
	pthread_create(&root->thread, NULL, receive_loop, root);
	return root;
}

void pmx_root_free(void *handle)
{
	pmx_root *root = handle;
	root->running = 0;
	pthread_join(root->thread, NULL);
	while (root->participants)
		free_participant(root, root->participants);
	while (root->sessions)
		free_session(root, root->sessions);
	pthread_mutex_destroy(&root->lock);
	free(root);
}

void pmx_root_temp_fixme_abort_on_flow_error(void *root, int abort_on_flow_error)
{
	/* Nothing here can fail in the flow, so there is nothing to abort on. */
}

void *pmx_root_create_participant(void *handle)
{
	pmx_root *root = handle;
	pmx_participant *p = calloc(1, sizeof *p);
	p->root = root;
	pthread_mutex_lock(&root->lock);
	p->next = root->participants;
	root->participants = p;
	pthread_mutex_unlock(&root->lock);
	return p;
}

void *pmx_root_remove_participant(void *handle, void *participant)
{
	pmx_root *root = handle;
	pthread_mutex_lock(&root->lock);
	free_participant(root, participant);
	pthread_mutex_unlock(&root->lock);
	return completed();
}

void pmx_async_obj_wait(void *async_obj)
{
	/* Every operation here completes before its call returns. */
}

void pmx_async_obj_free(void *async_obj)
{
	free(async_obj);
}

/* --- participant ----------------------------------------------------------------------------- */

void *pmx_participant_create_rtp_session(void *p) { return create_session(p, 1); }
void *pmx_participant_create_data_session(void *p) { return create_session(p, 0); }
void *pmx_participant_remove_rtp_session(void *p, void *s) { return remove_session(p, s); }
void *pmx_participant_remove_data_session(void *p, void *s) { return remove_session(p, s); }

void pmx_participant_set_max_tx_kbps(void *p, int max_tx_kbps)
{
	/* Nothing is encoded, so there is no bitrate to cap. */
}

/* --- RTP session ----------------------------------------------------------------------------- */

int pmx_rtp_session_set_ports(void *handle, const char *local_ip, int local_rtp_port, int local_rtcp_port,
	const char *remote_ip, int remote_rtp_port, int remote_rtcp_port)
{
	pmx_session *s = handle;
	pmx_root *root = s->root;
	int result = 0;
	pthread_mutex_lock(&root->lock);
	if (!s->sock || s->sock->rtp_port != local_rtp_port) {
		pmx_sock *sock = root->socks;
		while (sock && sock->rtp_port != local_rtp_port) sock = sock->next;
		if (sock) {
			sock->refs++;
		} else {
			int fd_rtp = bind_udp(local_ip, local_rtp_port), fd_rtcp = bind_udp(local_ip, local_rtcp_port);
			if (fd_rtp < 0 || fd_rtcp < 0) {
				if (fd_rtp >= 0) close(fd_rtp);
				if (fd_rtcp >= 0) close(fd_rtcp);
				result = -1;
				goto out;
			}
			sock = calloc(1, sizeof *sock);
			*sock = (pmx_sock){ .rtp_port = local_rtp_port, .fd_rtp = fd_rtp, .fd_rtcp = fd_rtcp, .refs = 1, .next = root->socks };
			root->socks = sock;
		}
		release_sock(root, s->sock);
		s->sock = sock;
	}
	if (remote_ip) {
		s->remote_rtp = (struct sockaddr_in){ .sin_family = AF_INET, .sin_port = htons((uint16_t)remote_rtp_port) };
		s->remote_rtcp = (struct sockaddr_in){ .sin_family = AF_INET, .sin_port = htons((uint16_t)remote_rtcp_port) };
		s->has_remote = inet_pton(AF_INET, remote_ip, &s->remote_rtp.sin_addr) == 1
			&& inet_pton(AF_INET, remote_ip, &s->remote_rtcp.sin_addr) == 1;
		result = s->has_remote ? 0 : -1;
	}
out:
	pthread_mutex_unlock(&root->lock);
	return result;
}

void pmx_rtp_session_add_srtp_keys(void *s, const char *enc_key, const char *dec_key)
{
	/* No SRTP: media goes in the clear. */
}

/* Payloads pass unchanged, so codecs, RTX, rate limits and pacing change nothing here. */
void pmx_rtp_session_add_input_codec(void *s, int codec, uint8_t pt) {}
void pmx_rtp_session_add_output_codec(void *s, int codec, uint8_t pt) {}
void pmx_rtp_session_add_rtx_recv(void *s, uint8_t pt, uint8_t rtx_pt, uint32_t ssrc, uint32_t rtx_ssrc) {}
void pmx_rtp_session_add_rtx_send(void *s, uint8_t pt, uint8_t rtx_pt, uint32_t ssrc, uint32_t rtx_ssrc) {}
void pmx_rtp_session_set_max_tx_kbps(void *s, int max_tx_kbps) {}
void pmx_rtp_session_set_pacing_strategy(void *s, int strategy, uint32_t value) {}

uint32_t pmx_rtp_session_add_input(void *s, int media_type, int has_ssrc, uint32_t ssrc)
{
	return add_input(s, media_type, has_ssrc, ssrc, NULL);
}

uint32_t pmx_rtp_session_add_output(void *s, int media_type, int has_ssrc, uint32_t ssrc)
{
	return add_output(s, has_ssrc, ssrc, NULL);
}

void pmx_rtp_session_set_vsr_callback(void *handle, pmx_vsr_cb cb, void *ud)
{
	pmx_session *s = handle;
	pthread_mutex_lock(&s->root->lock);
	s->vsr_cb = cb;
	s->vsr_ud = ud;
	pthread_mutex_unlock(&s->root->lock);
}

void pmx_rtp_session_send_vsr(void *handle, uint32_t ssrc, uint32_t msi, const pmx_vsr_entry *entries, int num_entries)
{
	pmx_session *s = handle;
	if (num_entries > MAX_VSR_ENTRIES)
		num_entries = MAX_VSR_ENTRIES;
	uint8_t packet[20 + 16 * MAX_VSR_ENTRIES] = { 0 };
	int len = 20 + 16 * num_entries;
	packet[0] = 0x80;
	packet[1] = 204;
	put_be16(packet + 2, (uint16_t)(len / 4 - 1));
	put_be32(packet + 4, ssrc);
	memcpy(packet + 8, "PVSR", 4);
	put_be32(packet + 12, msi);
	put_be32(packet + 16, (uint32_t)num_entries);
	for (int k = 0; k < num_entries; k++) {
		uint8_t *e = packet + 20 + 16 * k;
		e[0] = entries[k].pt;
		put_be16(e + 2, entries[k].max_width);
		put_be16(e + 4, entries[k].max_height);
		put_be32(e + 8, entries[k].min_bps);
		put_be32(e + 12, (uint32_t)lroundf(entries[k].fps * 1000.0f));
	}
	pthread_mutex_lock(&s->root->lock);
	memcpy(s->last_vsr, entries, sizeof *entries * (size_t)num_entries);
	s->num_last_vsr = num_entries;
	send_to(s, &s->remote_rtcp, 1, packet, len);
	pthread_mutex_unlock(&s->root->lock);
}

/* --- data session ---------------------------------------------------------------------------- */

uint32_t pmx_data_session_add_input(void *s, const char *caps) { return add_input(s, -1, 0, 0, caps); }
uint32_t pmx_data_session_add_output(void *s, const char *caps) { return add_output(s, 0, 0, caps); }

void pmx_root_data_output_set_data_callback(void *handle, uint32_t output_id, pmx_data_cb cb, void *ud)
{
	pmx_root *root = handle;
	pthread_mutex_lock(&root->lock);
	pmx_output *o = find_output(root, output_id);
	if (o) {
		o->data_cb = cb;
		o->data_ud = ud;
	}
	pthread_mutex_unlock(&root->lock);
}

void pmx_root_data_input_set_key_unit_callback(void *handle, uint32_t input_id, pmx_key_unit_cb cb, void *ud)
{
	pmx_root *root = handle;
	pthread_mutex_lock(&root->lock);
	pmx_input *in = find_input(root, input_id);
	if (in) {
		in->key_unit_cb = cb;
		in->key_unit_ud = ud;
	}
	pthread_mutex_unlock(&root->lock);
}

void pmx_root_data_input_push(void *handle, uint32_t input_id, const uint8_t *data, int size, const char *caps,
	const uint32_t *tags, int num_tags)
{
	pmx_root *root = handle;
	pthread_mutex_lock(&root->lock);
	pmx_input *in = find_input(root, input_id);
	if (in)
		deliver(root, in, data, size, caps);
	pthread_mutex_unlock(&root->lock);
}

/* --- inputs and outputs ---------------------------------------------------------------------- */

void pmx_root_remove_input(void *handle, uint32_t input_id)
{
	pmx_root *root = handle;
	pthread_mutex_lock(&root->lock);
	pmx_input *in = find_input(root, input_id);
	if (in)
		free_input(root, in);
	pthread_mutex_unlock(&root->lock);
}

void pmx_root_remove_output(void *handle, uint32_t output_id)
{
	pmx_root *root = handle;
	pthread_mutex_lock(&root->lock);
	pmx_output *o = find_output(root, output_id);
	if (o)
		free_output(root, o);
	pthread_mutex_unlock(&root->lock);
}

/* Nothing is decoded or mixed, so these flags change nothing here. */
void pmx_root_input_enable_studio_sound(void *root, uint32_t input_id, int enable) {}
void pmx_root_input_disable_vad(void *root, uint32_t input_id, int disable) {}
void pmx_root_input_set_parsed_perfect_stream(void *root, uint32_t input_id, int enable) {}
void pmx_root_input_disable_decoder(void *root, uint32_t input_id, int disable) {}
void pmx_root_set_tag_to_csrc(void *root, uint32_t output_id, int enable) {}

static void connect_output(pmx_root *root, uint32_t output_id, uint32_t input_id)
{
	pthread_mutex_lock(&root->lock);
	pmx_output *o = find_output(root, output_id);
	if (o)
		o->input_id = input_id;
	pthread_mutex_unlock(&root->lock);
}

void pmx_root_video_connect(void *root, uint32_t output_id, uint32_t input_id, int codec, int connection_point, void *extra)
{
	connect_output(root, output_id, input_id);
}

void pmx_root_audio_connect(void *root, uint32_t output_id, uint32_t input_id, int codec, int connection_point, void *extra)
{
	connect_output(root, output_id, input_id);
}

/* Asks the source of the output's input for a key unit: RTCP PLI for an RTP input, the key unit
 * callback for a data input. */
void pmx_root_output_request_key_unit(void *handle, uint32_t output_id)
{
	pmx_root *root = handle;
	pthread_mutex_lock(&root->lock);
	pmx_output *o = find_output(root, output_id);
	pmx_input *in = o ? find_input(root, o->input_id) : NULL;
	if (in && in->session->is_rtp && in->has_ssrc) {
		uint8_t pli[12] = { 0x81, 206, 0, 2 };
		put_be32(pli + 8, in->ssrc);
		send_to(in->session, &in->session->remote_rtcp, 1, pli, sizeof pli);
	} else if (in && in->key_unit_cb) {
		in->key_unit_cb(in->key_unit_ud, in->id);
	}
	pthread_mutex_unlock(&root->lock);
}
