/* Stand-in for the native identity library: not the sign-in service, only the entry points the
 * identity wrapper (008) imports. It never signs anyone in, never issues or validates a token and
 * grants nothing: it answers as an identity service that is not signed in. */
#include <stdbool.h>
#include <stdio.h>
#include <stddef.h>

enum {
    IDSDK_E_SUCCESS = 1000,
    IDSDK_E_INVALID_ARG = 2001,
    IDSDK_E_USER_NOT_LOGGED_IN = 3016,
    IDSDK_E_PROXY_DATA_NOT_FOUND = 3048,
    IDSDK_E_API_NOT_SUPPORTED = 3071,
};
enum { IDSDK_IS_INIT = 1 };
enum { IDSDK_NO_ENVIRONMENT = -1, IDSDK_NO_SERVER = -1 };

typedef struct { unsigned char *buffer; int buffer_size; } idsdk_string;
typedef struct { idsdk_string title, main_text, content, help_url, help_text; } idsdk_error_info;
typedef void (*idsdk_event_callback)(int event_type, int status_code, void *client_data);

static bool initialized;
static int server = IDSDK_NO_SERVER;
static char product_config; /* the handle given out; no configuration is kept */

/* Init and deinit work; the service stays signed out either way. */
int idsdk_init(void) { initialized = true; return IDSDK_E_SUCCESS; }
int idsdk_deinit(void) { initialized = false; return IDSDK_E_SUCCESS; }
/* Only "initialized" can be true: not signed in, no valid login, no token to expire. */
bool idsdk_get_boolean(int key) { return key == IDSDK_IS_INIT && initialized; }

void *idsdk_create_product_config(const char *client_id, const char *scope) { return &product_config; }
void idsdk_set_product_line_name(void *config, const char *name) { }
void idsdk_set_product_release_id(void *config, const char *id) { }
void idsdk_set_product_build_id(void *config, const char *id) { }
int idsdk_set_product_config(int server_, void *config) { return IDSDK_E_SUCCESS; }
int idsdk_set_lineage_info(void *lineage_info) { return IDSDK_E_SUCCESS; }

int idsdk_set_server(int server_) { server = server_; return IDSDK_E_SUCCESS; }
int idsdk_get_server(void) { return server; }
int idsdk_get_environment(void) { return IDSDK_NO_ENVIRONMENT; }

/* Nothing that needs a signed-in user is ever granted. */
int idsdk_login(void) { return IDSDK_E_USER_NOT_LOGGED_IN; }
int idsdk_logout(int flags) { return IDSDK_E_USER_NOT_LOGGED_IN; }
int idsdk_get_token(idsdk_string *token) { return IDSDK_E_USER_NOT_LOGGED_IN; }
int idsdk_get_token_blocking(idsdk_string *token) { return IDSDK_E_USER_NOT_LOGGED_IN; }
int idsdk_get_id_token(idsdk_string *token) { return IDSDK_E_USER_NOT_LOGGED_IN; }
int idsdk_refresh_token(void) { return IDSDK_E_USER_NOT_LOGGED_IN; }
int idsdk_mcp_get_token(const char *resource_id, const char *scopes, const char *client_id, idsdk_string *token)
{ return IDSDK_E_USER_NOT_LOGGED_IN; }
int idsdk_mcp_validate_token(const char *resource_id, const char *scopes, const char *token)
{ return IDSDK_E_USER_NOT_LOGGED_IN; }
int idsdk_get_user_info(void *user_info) { return IDSDK_E_USER_NOT_LOGGED_IN; }
int idsdk_get_session_uri(const char *destination, bool is_encoded, idsdk_string *uri) { return IDSDK_E_USER_NOT_LOGGED_IN; }
int idsdk_get_profile_info(idsdk_string *profile) { return IDSDK_E_USER_NOT_LOGGED_IN; }

int idsdk_set_host(void *handle) { return IDSDK_E_SUCCESS; }
int idsdk_set_process_id(int process_id) { return IDSDK_E_SUCCESS; }
int idsdk_set_login_mode(int mode) { return IDSDK_E_SUCCESS; }
int idsdk_quit_server_process(int timeout_ms) { return IDSDK_E_SUCCESS; }
int idsdk_get_versions(void *versions) { return IDSDK_E_API_NOT_SUPPORTED; }

/* No event ever happens, so a callback is accepted and never called. */
int idsdk_add_event_callback(idsdk_event_callback callback, void *client_data) { return IDSDK_E_SUCCESS; }
int idsdk_remove_event_callback(idsdk_event_callback callback) { return IDSDK_E_SUCCESS; }
int idsdk_dispatch_events(void) { return IDSDK_E_SUCCESS; }

/* No proxy is known, and none can be set. */
int idsdk_has_proxy_info(const char *proxy_server, unsigned int port) { return IDSDK_E_PROXY_DATA_NOT_FOUND; }
int idsdk_get_proxy_info(void *proxy_info, const char *proxy_server, unsigned int port) { return IDSDK_E_PROXY_DATA_NOT_FOUND; }
int idsdk_set_proxy_info(void *proxy_info) { return IDSDK_E_API_NOT_SUPPORTED; }
int idsdk_clear_proxy_info(void) { return IDSDK_E_SUCCESS; }

/* Names the statuses this stand-in answers with; any other code gets NULL. */
const char *idsdk_get_status_code_name(int status_code)
{
    switch (status_code) {
    case IDSDK_E_SUCCESS: return "IDSDK_E_SUCCESS";
    case IDSDK_E_INVALID_ARG: return "IDSDK_E_INVALID_ARG";
    case IDSDK_E_USER_NOT_LOGGED_IN: return "IDSDK_E_USER_NOT_LOGGED_IN";
    case IDSDK_E_PROXY_DATA_NOT_FOUND: return "IDSDK_E_PROXY_DATA_NOT_FOUND";
    case IDSDK_E_API_NOT_SUPPORTED: return "IDSDK_E_API_NOT_SUPPORTED";
    default: return NULL;
    }
}

/* Writes text into a caller's buffer, cut to fit and always zero-terminated. */
static void fill(idsdk_string *s, const char *text)
{
    if (s->buffer != NULL && s->buffer_size > 0)
        snprintf((char *)s->buffer, (size_t)s->buffer_size, "%s", text);
}

/* Every status gets the same plain explanation: this is a stand-in that is not signed in. */
int idsdk_get_error_info(int error_code, int locale, int api_source, idsdk_error_info *info)
{
    if (info == NULL) return IDSDK_E_INVALID_ARG;
    const char *name = idsdk_get_status_code_name(error_code);
    char content[256];
    snprintf(content, sizeof content, "Status %d (%s), from call %d.", error_code, name ? name : "unknown", api_source);
    fill(&info->title, "Not signed in");
    fill(&info->main_text, "This identity library is a stand-in that is not signed in: it issues and validates no token.");
    fill(&info->content, content);
    fill(&info->help_url, "");
    fill(&info->help_text, "");
    return IDSDK_E_SUCCESS;
}
