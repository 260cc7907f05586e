/*
 * Stand-in for the native clink transport runtime (libclink), which is the maker's own and served by no
 * registry. It is in-process only: listeners, sessions and connections live in this process, found by their
 * address, and messages are copied between the two ends of a connection through bounded queues. It holds only
 * the entry points that LorraLia.CLink calls outside clink_rpc_* and clink_grpc_*; its structs mirror
 * CLinkNativeStructures.cs and CLinkManualInterop.cs, its statuses CLinkStatus.cs.
 * Build: cc -shared -fPIC -pthread -o libclink.so clink.c
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum
{
    CLINK_OK,
    CLINK_INVALID_ARGUMENT,
    CLINK_OUT_OF_MEMORY,
    CLINK_NOT_IMPLEMENTED,
    CLINK_INTERNAL_ERROR,
    CLINK_WOULD_BLOCK,
    CLINK_BUFFER_TOO_SMALL,
    CLINK_MESSAGE_TOO_LARGE,
    CLINK_PEER_CLOSED,
    CLINK_BUSY,
    CLINK_TIMEOUT,
    CLINK_PROTOCOL_ERROR,
};

#define CLINK_ABI_VERSION 7u
#define STUB_MAX_CHANNELS 64u
#define STUB_MAX_PACKET_SIZE (64u * 1024u)
#define STUB_QUEUE_CAPACITY 64u

typedef struct { uint32_t size, abi_version, major, minor, patch, reserved; } clink_version;
typedef struct { const uint8_t *data; uint64_t length; } clink_utf8_span;
typedef struct { uint32_t size, abi_version; clink_utf8_span address; uint64_t reserved0, reserved1; } clink_listener_options;
typedef struct
{
    uint32_t size, abi_version;
    clink_utf8_span address;
    uint64_t client_instance_id_low, client_instance_id_high;
    uint32_t lease_timeout_ms, flags;
    uint64_t reserved0, reserved1;
} clink_session_options;
typedef struct { uint32_t size, abi_version, reserved_flags, timeout_ms, reserved0; uint64_t reserved1, reserved2; } clink_connection_options;
typedef struct
{
    uint32_t size, abi_version;
    uint64_t session_id, session_epoch, client_instance_id_low, client_instance_id_high;
    uint32_t max_channels, active_channels;
    uint64_t reserved0, reserved1;
} clink_session_info;
typedef struct
{
    uint32_t size, abi_version;
    uint64_t session_id, session_epoch, channel_id, max_packet_size;
    uint64_t reserved0, reserved1, reserved2, reserved3;
} clink_channel_info;
typedef struct
{
    uint32_t size, abi_version;
    clink_session_info session;
    clink_channel_info channel;
    uint64_t reserved0, reserved1;
} clink_accept_result;
typedef int32_t (*clink_payload_handler)(void *payload, uint64_t length, void *user);

typedef struct message { struct message *next; uint64_t length; uint8_t data[]; } message;

typedef struct listener
{
    struct listener *next;
    uint8_t *address;
    uint64_t address_length;
    int refs, closed, cancelled;
    uint64_t sessions_opened;
    struct session_end *pending_sessions;
    struct connection_end *pending_connections;
} listener;

/* A session or connection has two ends, [0] for the client that opened it, [1] for the server that accepts it. */
typedef struct session_end { struct session *session; struct session_end *next_pending; int open; } session_end;
typedef struct session
{
    listener *listener;
    uint64_t id, epoch, client_instance_id_low, client_instance_id_high;
    uint32_t active_channels;
    uint64_t channels_opened;
    int refs;
    session_end ends[2];
} session;

typedef struct connection_end
{
    struct connection *connection;
    struct connection_end *next_pending;
    int open, cancelled;
    message *head, *tail;
    uint32_t queued;
} connection_end;
typedef struct connection
{
    session *session;
    uint64_t id;
    int refs, owns_session;
    connection_end ends[2];
} connection;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static listener *listeners;
static uint64_t sessions_opened;

#define SIDE(end, owner) ((int)((end) - (owner)->ends))
#define PEER(end, owner) (&(owner)->ends[1 - SIDE(end, owner)])

static void listener_release(listener *l)
{
    if (--l->refs == 0)
    {
        free(l->address);
        free(l);
    }
}

static void session_release(session *s)
{
    if (--s->refs == 0)
    {
        listener_release(s->listener);
        free(s);
    }
}

static void connection_release(connection *c)
{
    if (--c->refs == 0)
    {
        c->session->active_channels--;
        session_release(c->session);
        free(c);
    }
}

static void session_end_close(session_end *end)
{
    end->open = 0;
    session_release(end->session);
}

static void connection_end_close(connection_end *end)
{
    connection *c = end->connection;
    while (end->head)
    {
        message *m = end->head;
        end->head = m->next;
        free(m);
    }
    end->open = 0;
    if (c->owns_session)
        session_end_close(&c->session->ends[SIDE(end, c)]);
    connection_release(c);
}

static listener *find_listener(const clink_utf8_span *address)
{
    for (listener *l = listeners; l; l = l->next)
        if (l->address_length == address->length && memcmp(l->address, address->data, address->length) == 0)
            return l;
    return NULL;
}

static void fill_session_info(const session *s, clink_session_info *info)
{
    info->abi_version = CLINK_ABI_VERSION;
    info->session_id = s->id;
    info->session_epoch = s->epoch;
    info->client_instance_id_low = s->client_instance_id_low;
    info->client_instance_id_high = s->client_instance_id_high;
    info->max_channels = STUB_MAX_CHANNELS;
    info->active_channels = s->active_channels;
}

static void fill_channel_info(const connection *c, clink_channel_info *info)
{
    info->abi_version = CLINK_ABI_VERSION;
    info->session_id = c->session->id;
    info->session_epoch = c->session->epoch;
    info->channel_id = c->id;
    info->max_packet_size = STUB_MAX_PACKET_SIZE;
}

/*
 * Runs attempt(args) under the lock until it gives anything but WOULD_BLOCK, waiting for a change between
 * tries; 0 ms does not wait and UINT32_MAX waits without limit. A wait that runs out, or that was cancelled
 * (before it began or while it waits), ends with TIMEOUT.
 */
static int32_t wait_for(int32_t (*attempt)(void *), void *args, const int *cancelled, uint32_t timeout_ms)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += timeout_ms / 1000;
    deadline.tv_nsec += (long)(timeout_ms % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L)
    {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }

    pthread_mutex_lock(&lock);
    int32_t status;
    while ((status = attempt(args)) == CLINK_WOULD_BLOCK)
    {
        if (*cancelled || timeout_ms == 0 ||
            (timeout_ms != UINT32_MAX && pthread_cond_timedwait(&changed, &lock, &deadline) == ETIMEDOUT) ||
            (timeout_ms == UINT32_MAX && pthread_cond_wait(&changed, &lock) != 0))
        {
            status = CLINK_TIMEOUT;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return status;
}

static int32_t run_once(int32_t (*attempt)(void *), void *args)
{
    pthread_mutex_lock(&lock);
    int32_t status = attempt(args);
    pthread_mutex_unlock(&lock);
    return status;
}

int32_t clink_get_version(clink_version *version)
{
    if (!version || version->size < sizeof(*version))
        return CLINK_INVALID_ARGUMENT;
    version->abi_version = CLINK_ABI_VERSION;
    version->major = 0;
    version->minor = 1;
    version->patch = 0;
    return CLINK_OK;
}

/* The runtime holds no state of its own: addresses are process-wide. */
int32_t clink_runtime_create(void **runtime)
{
    if (!runtime)
        return CLINK_INVALID_ARGUMENT;
    *runtime = malloc(1);
    return *runtime ? CLINK_OK : CLINK_OUT_OF_MEMORY;
}

int32_t clink_runtime_destroy(void *runtime)
{
    if (!runtime)
        return CLINK_INVALID_ARGUMENT;
    free(runtime);
    return CLINK_OK;
}

int32_t clink_listener_open_ex(void *runtime, const clink_listener_options *options, listener **out)
{
    if (out)
        *out = NULL;
    if (!runtime || !options || !out || options->size < sizeof(*options) || options->address.length == 0 ||
        !options->address.data)
        return CLINK_INVALID_ARGUMENT;

    listener *l = calloc(1, sizeof(*l));
    uint8_t *address = malloc(options->address.length);
    if (!l || !address)
    {
        free(l);
        free(address);
        return CLINK_OUT_OF_MEMORY;
    }
    memcpy(address, options->address.data, options->address.length);
    l->address = address;
    l->address_length = options->address.length;
    l->refs = 1;

    pthread_mutex_lock(&lock);
    int32_t status = find_listener(&options->address) ? CLINK_BUSY : CLINK_OK;
    if (status == CLINK_OK)
    {
        l->next = listeners;
        listeners = l;
        *out = l;
    }
    pthread_mutex_unlock(&lock);
    if (status != CLINK_OK)
    {
        free(address);
        free(l);
    }
    return status;
}

/* A peer listener opens like any other: the stand-in sets up connections at once, so it checks the connection
 * options and has no use for them or for the setup timeout. */
int32_t clink_listener_open_peer(
    void *runtime,
    const clink_listener_options *options,
    uint32_t setup_timeout_ms,
    const clink_connection_options *connection_options,
    listener **out)
{
    (void)setup_timeout_ms;
    if (!connection_options || connection_options->size < sizeof(*connection_options))
    {
        if (out)
            *out = NULL;
        return CLINK_INVALID_ARGUMENT;
    }
    return clink_listener_open_ex(runtime, options, out);
}

typedef struct { listener *listener; void **out; clink_session_info *info; } accept_session_args;

static int32_t try_accept_session(void *argp)
{
    accept_session_args *args = argp;
    session_end *end = args->listener->pending_sessions;
    if (!end)
        return CLINK_WOULD_BLOCK;
    args->listener->pending_sessions = end->next_pending;
    fill_session_info(end->session, args->info);
    *args->out = end;
    return CLINK_OK;
}

int32_t clink_listener_accept_session_wait(listener *l, uint32_t timeout_ms, void **out, clink_session_info *info)
{
    if (!l || !out || !info)
        return CLINK_INVALID_ARGUMENT;
    *out = NULL;
    accept_session_args args = { l, out, info };
    return wait_for(try_accept_session, &args, &l->cancelled, timeout_ms);
}

int32_t clink_listener_accept_session_try(listener *l, void **out, clink_session_info *info)
{
    if (!l || !out || !info)
        return CLINK_INVALID_ARGUMENT;
    *out = NULL;
    accept_session_args args = { l, out, info };
    return run_once(try_accept_session, &args);
}

typedef struct { listener *listener; void **out; clink_accept_result *result; } accept_args;

static int32_t try_accept(void *argp)
{
    accept_args *args = argp;
    connection_end *end = args->listener->pending_connections;
    if (!end)
        return CLINK_WOULD_BLOCK;
    args->listener->pending_connections = end->next_pending;
    args->result->abi_version = CLINK_ABI_VERSION;
    fill_session_info(end->connection->session, &args->result->session);
    fill_channel_info(end->connection, &args->result->channel);
    *args->out = end;
    return CLINK_OK;
}

int32_t clink_listener_accept_wait(listener *l, uint32_t timeout_ms, void **out, clink_accept_result *result)
{
    if (!l || !out || !result)
        return CLINK_INVALID_ARGUMENT;
    *out = NULL;
    accept_args args = { l, out, result };
    return wait_for(try_accept, &args, &l->cancelled, timeout_ms);
}

int32_t clink_listener_accept_connection_wait(listener *l, uint32_t timeout_ms, void **out, clink_accept_result *result)
{
    return clink_listener_accept_wait(l, timeout_ms, out, result);
}

int32_t clink_listener_accept_try(listener *l, void **out, clink_accept_result *result)
{
    if (!l || !out || !result)
        return CLINK_INVALID_ARGUMENT;
    *out = NULL;
    accept_args args = { l, out, result };
    return run_once(try_accept, &args);
}

/* Makes the waits on one object return, those in progress and those that start after this. */
static int32_t cancel(int *cancelled)
{
    pthread_mutex_lock(&lock);
    *cancelled = 1;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return CLINK_OK;
}

int32_t clink_listener_cancel(listener *l)
{
    return l ? cancel(&l->cancelled) : CLINK_INVALID_ARGUMENT;
}

/* Frees the address for another listener and refuses what is still waiting to be accepted. */
int32_t clink_listener_close(listener *l)
{
    if (!l)
        return CLINK_INVALID_ARGUMENT;
    pthread_mutex_lock(&lock);
    for (listener **link = &listeners; *link; link = &(*link)->next)
        if (*link == l)
        {
            *link = l->next;
            break;
        }
    l->closed = 1;
    while (l->pending_sessions)
    {
        session_end *end = l->pending_sessions;
        l->pending_sessions = end->next_pending;
        session_end_close(end);
    }
    while (l->pending_connections)
    {
        connection_end *end = l->pending_connections;
        l->pending_connections = end->next_pending;
        connection_end_close(end);
    }
    listener_release(l);
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return CLINK_OK;
}

/* Called under the lock; an owned session belongs to the connection opened with it and is never accepted alone. */
static int32_t open_session_locked(const clink_session_options *options, int owned, session **out)
{
    listener *l = find_listener(&options->address);
    if (!l)
        return CLINK_WOULD_BLOCK;
    session *s = calloc(1, sizeof(*s));
    if (!s)
        return CLINK_OUT_OF_MEMORY;
    s->listener = l;
    l->refs++;
    s->id = ++sessions_opened;
    s->epoch = ++l->sessions_opened;
    s->client_instance_id_low = options->client_instance_id_low;
    s->client_instance_id_high = options->client_instance_id_high;
    s->refs = 2;
    for (int side = 0; side < 2; side++)
    {
        s->ends[side].session = s;
        s->ends[side].open = 1;
    }
    if (!owned)
    {
        session_end **link = &l->pending_sessions;
        while (*link)
            link = &(*link)->next_pending;
        *link = &s->ends[1];
    }
    pthread_cond_broadcast(&changed);
    *out = s;
    return CLINK_OK;
}

static int32_t open_connection_locked(session_end *end, int owns_session, connection_end **out, clink_channel_info *info);

typedef struct
{
    const clink_session_options *options;
    void **session_out;
    clink_session_info *session_info;
    connection_end **connection_out;
    clink_channel_info *channel_info;
} open_args;

/* Opens a session, or with connection_out a session together with its first connection, which owns it. */
static int32_t try_open(void *argp)
{
    open_args *args = argp;
    session *s;
    int32_t status = open_session_locked(args->options, args->connection_out != NULL, &s);
    if (status != CLINK_OK)
        return status;
    if (!args->connection_out)
    {
        fill_session_info(s, args->session_info);
        *args->session_out = &s->ends[0];
        return CLINK_OK;
    }
    status = open_connection_locked(&s->ends[0], 1, args->connection_out, args->channel_info);
    if (status != CLINK_OK)
    {
        session_end_close(&s->ends[0]);
        session_end_close(&s->ends[1]);
    }
    return status;
}

static int valid_session_options(const clink_session_options *options)
{
    return options && options->size >= sizeof(*options) && options->address.length != 0 && options->address.data;
}

static const int never_cancelled = 0;

int32_t clink_session_open_wait(
    void *runtime, const clink_session_options *options, uint32_t timeout_ms, void **out, clink_session_info *info)
{
    if (out)
        *out = NULL;
    if (!runtime || !valid_session_options(options) || !out || !info)
        return CLINK_INVALID_ARGUMENT;
    open_args args = { options, out, info, NULL, NULL };
    return wait_for(try_open, &args, &never_cancelled, timeout_ms);
}

/* Without a listener at the address the session is refused at once. */
int32_t clink_session_open(void *runtime, const clink_session_options *options, void **out, clink_session_info *info)
{
    int32_t status = clink_session_open_wait(runtime, options, 0, out, info);
    return status == CLINK_TIMEOUT ? CLINK_PEER_CLOSED : status;
}

int32_t clink_session_heartbeat(session_end *end)
{
    if (!end)
        return CLINK_INVALID_ARGUMENT;
    pthread_mutex_lock(&lock);
    int32_t status = PEER(end, end->session)->open ? CLINK_OK : CLINK_PEER_CLOSED;
    pthread_mutex_unlock(&lock);
    return status;
}

/* No call waits on a session itself, so there is nothing to cancel. */
int32_t clink_session_cancel(session_end *end)
{
    return end ? CLINK_OK : CLINK_INVALID_ARGUMENT;
}

static int32_t get_address(const listener *l, uint8_t *buffer, uint64_t capacity, uint64_t *required)
{
    if (!required)
        return CLINK_INVALID_ARGUMENT;
    *required = l->address_length;
    if (capacity < l->address_length || !buffer)
        return CLINK_BUFFER_TOO_SMALL;
    memcpy(buffer, l->address, l->address_length);
    return CLINK_OK;
}

int32_t clink_session_get_address(session_end *end, uint8_t *buffer, uint64_t capacity, uint64_t *required)
{
    return end ? get_address(end->session->listener, buffer, capacity, required) : CLINK_INVALID_ARGUMENT;
}

int32_t clink_session_close(session_end *end)
{
    if (!end)
        return CLINK_INVALID_ARGUMENT;
    pthread_mutex_lock(&lock);
    session_end_close(end);
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return CLINK_OK;
}

/* Called under the lock: the server's end of the new connection waits on the session's listener. */
static int32_t open_connection_locked(session_end *end, int owns_session, connection_end **out, clink_channel_info *info)
{
    session *s = end->session;
    if (s->listener->closed || !PEER(end, s)->open)
        return CLINK_PEER_CLOSED;
    if (s->active_channels >= STUB_MAX_CHANNELS)
        return CLINK_BUSY;
    connection *c = calloc(1, sizeof(*c));
    if (!c)
        return CLINK_OUT_OF_MEMORY;
    c->session = s;
    c->id = ++s->channels_opened;
    c->refs = 2;
    c->owns_session = owns_session;
    s->refs++;
    s->active_channels++;
    for (int side = 0; side < 2; side++)
    {
        c->ends[side].connection = c;
        c->ends[side].open = 1;
    }
    connection_end **link = &s->listener->pending_connections;
    while (*link)
        link = &(*link)->next_pending;
    *link = &c->ends[1];
    pthread_cond_broadcast(&changed);
    fill_channel_info(c, info);
    *out = &c->ends[0];
    return CLINK_OK;
}

int32_t clink_connection_open_in_session(
    session_end *end, const clink_connection_options *options, connection_end **out, clink_channel_info *info)
{
    if (out)
        *out = NULL;
    if (!end || !options || options->size < sizeof(*options) || !out || !info)
        return CLINK_INVALID_ARGUMENT;
    pthread_mutex_lock(&lock);
    int32_t status = open_connection_locked(end, 0, out, info);
    pthread_mutex_unlock(&lock);
    return status;
}

/* Waits up to the setup timeout for a listener at the address. */
int32_t clink_connection_open_wait(
    void *runtime,
    const clink_session_options *session_options,
    uint32_t setup_timeout_ms,
    const clink_connection_options *connection_options,
    connection_end **out,
    clink_channel_info *info)
{
    if (out)
        *out = NULL;
    if (!runtime || !valid_session_options(session_options) || !connection_options ||
        connection_options->size < sizeof(*connection_options) || !out || !info)
        return CLINK_INVALID_ARGUMENT;
    open_args args = { session_options, NULL, NULL, out, info };
    return wait_for(try_open, &args, &never_cancelled, setup_timeout_ms);
}

int32_t clink_connection_get_address(connection_end *end, uint8_t *buffer, uint64_t capacity, uint64_t *required)
{
    return end ? get_address(end->connection->session->listener, buffer, capacity, required) : CLINK_INVALID_ARGUMENT;
}

/* Called under the lock: checks that the peer can take one more message of this length. */
static int32_t can_send(connection_end *end, uint64_t length)
{
    connection_end *peer = PEER(end, end->connection);
    if (length > STUB_MAX_PACKET_SIZE)
        return CLINK_MESSAGE_TOO_LARGE;
    if (!peer->open)
        return CLINK_PEER_CLOSED;
    return peer->queued >= STUB_QUEUE_CAPACITY ? CLINK_WOULD_BLOCK : CLINK_OK;
}

/* Called under the lock. */
static void enqueue(connection_end *end, message *m)
{
    connection_end *peer = PEER(end, end->connection);
    m->next = NULL;
    if (peer->tail)
        peer->tail->next = m;
    else
        peer->head = m;
    peer->tail = m;
    peer->queued++;
    pthread_cond_broadcast(&changed);
}

/* Called under the lock: takes the oldest message, or gives why there is none. */
static int32_t dequeue(connection_end *end, message **out)
{
    message *m = end->head;
    if (!m)
        return PEER(end, end->connection)->open ? CLINK_WOULD_BLOCK : CLINK_PEER_CLOSED;
    end->head = m->next;
    if (!end->head)
        end->tail = NULL;
    end->queued--;
    pthread_cond_broadcast(&changed);
    *out = m;
    return CLINK_OK;
}

typedef struct { connection_end *end; const void *payload; uint64_t length; } send_args;

static int32_t try_send(void *argp)
{
    send_args *args = argp;
    int32_t status = can_send(args->end, args->length);
    if (status != CLINK_OK)
        return status;
    message *m = malloc(sizeof(*m) + args->length);
    if (!m)
        return CLINK_OUT_OF_MEMORY;
    m->length = args->length;
    if (args->length)
        memcpy(m->data, args->payload, args->length);
    enqueue(args->end, m);
    return CLINK_OK;
}

int32_t clink_connection_send_try(connection_end *end, const void *payload, uint64_t length)
{
    if (!end || (length && !payload))
        return CLINK_INVALID_ARGUMENT;
    send_args args = { end, payload, length };
    return run_once(try_send, &args);
}

int32_t clink_connection_send_wait(connection_end *end, const void *payload, uint64_t length, uint32_t timeout_ms)
{
    if (!end || (length && !payload))
        return CLINK_INVALID_ARGUMENT;
    send_args args = { end, payload, length };
    return wait_for(try_send, &args, &end->cancelled, timeout_ms);
}

typedef struct { connection_end *end; void *buffer; uint64_t capacity; uint64_t *received; } receive_args;

/* A buffer too small gives the length needed and leaves the message queued. */
static int32_t try_receive(void *argp)
{
    receive_args *args = argp;
    message *m = args->end->head;
    if (m && m->length > args->capacity)
    {
        *args->received = m->length;
        return CLINK_BUFFER_TOO_SMALL;
    }
    int32_t status = dequeue(args->end, &m);
    if (status != CLINK_OK)
        return status;
    if (m->length)
        memcpy(args->buffer, m->data, m->length);
    *args->received = m->length;
    free(m);
    return CLINK_OK;
}

int32_t clink_connection_recv_try(connection_end *end, void *buffer, uint64_t capacity, uint64_t *received)
{
    if (!end || !received || (capacity && !buffer))
        return CLINK_INVALID_ARGUMENT;
    *received = 0;
    receive_args args = { end, buffer, capacity, received };
    return run_once(try_receive, &args);
}

int32_t clink_connection_recv_wait(
    connection_end *end, void *buffer, uint64_t capacity, uint64_t *received, uint32_t timeout_ms)
{
    if (!end || !received || (capacity && !buffer))
        return CLINK_INVALID_ARGUMENT;
    *received = 0;
    receive_args args = { end, buffer, capacity, received };
    return wait_for(try_receive, &args, &end->cancelled, timeout_ms);
}

/* The handler fills the reserved message outside the lock; it is queued only when the handler gives OK. */
int32_t clink_connection_send_handle_try(connection_end *end, uint64_t length, clink_payload_handler handler, void *user)
{
    if (!end || !handler)
        return CLINK_INVALID_ARGUMENT;
    pthread_mutex_lock(&lock);
    int32_t status = can_send(end, length);
    pthread_mutex_unlock(&lock);
    if (status != CLINK_OK)
        return status;

    message *m = malloc(sizeof(*m) + length);
    if (!m)
        return CLINK_OUT_OF_MEMORY;
    m->length = length;
    status = handler(m->data, length, user);
    if (status != CLINK_OK)
    {
        free(m);
        return status;
    }

    pthread_mutex_lock(&lock);
    if (PEER(end, end->connection)->open)
        enqueue(end, m);
    else
    {
        free(m);
        status = CLINK_PEER_CLOSED;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

/* The oldest message is taken off the queue and handed to the handler outside the lock. */
int32_t clink_connection_recv_handle_try(connection_end *end, clink_payload_handler handler, void *user, uint64_t *received)
{
    if (!end || !handler || !received)
        return CLINK_INVALID_ARGUMENT;
    *received = 0;
    message *m = NULL;
    pthread_mutex_lock(&lock);
    int32_t status = dequeue(end, &m);
    pthread_mutex_unlock(&lock);
    if (status != CLINK_OK)
        return status;

    *received = m->length;
    status = handler(m->data, m->length, user);
    free(m);
    return status;
}

int32_t clink_connection_cancel(connection_end *end)
{
    return end ? cancel(&end->cancelled) : CLINK_INVALID_ARGUMENT;
}

int32_t clink_connection_close(connection_end *end)
{
    if (!end)
        return CLINK_INVALID_ARGUMENT;
    pthread_mutex_lock(&lock);
    connection_end_close(end);
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return CLINK_OK;
}
