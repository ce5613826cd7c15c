/* Stand-in for the maker's native licensing component, which can't be had here.
 * It keeps each handle's session settings and state and answers the calls the program makes,
 * but it stands in for a licence server too, so it refuses every subscription key and no session
 * can start. It does no OS input, hotkeys or capture exclusion. Built by src/IdleOnDuty.csproj. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ACTIONS 5
static const char *action_ids[ACTIONS] = {"pointer", "scroll", "keyboard", "switching", "tabs"};

typedef struct {
    int open, refused, break_due, minutes, enabled[ACTIONS], intervals[ACTIONS];
    long long window;
    char state[16];
    char *error, *settings;
} license_handle;

static license_handle *handles;
static long long handle_count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static char *reply(const char *text) { return strdup(text); }

static void write_string(FILE *out, const char *text) {
    fputc('"', out);
    for (const unsigned char *c = (const unsigned char *)text; *c; c++) {
        if (*c == '"' || *c == '\\') fprintf(out, "\\%c", *c);
        else if (*c < 0x20) fprintf(out, "\\u%04x", *c);
        else fputc(*c, out);
    }
    fputc('"', out);
}

/* The value of member "name" inside [from, to), after its colon and spaces; NULL when absent. */
static const char *member(const char *from, const char *to, const char *name) {
    char key[64];
    snprintf(key, sizeof key, "\"%s\"", name);
    for (const char *at = strstr(from, key); at && at < to; at = strstr(at + 1, key)) {
        const char *value = at + strlen(key);
        while (*value == ' ') value++;
        if (*value != ':') continue;
        for (value++; *value == ' '; value++) {}
        return value < to ? value : NULL;
    }
    return NULL;
}

/* The object that member "name" holds, as [*start, *end); 0 when it is not an object. */
static int object(const char *from, const char *to, const char *name, const char **start, const char **end) {
    const char *value = member(from, to, name);
    if (!value || *value != '{') return 0;
    int depth = 0;
    for (const char *c = value; c < to && *c; c++) {
        if (*c == '{') depth++;
        else if (*c == '}' && --depth == 0) { *start = value; *end = c + 1; return 1; }
    }
    return 0;
}

static char *configure(license_handle *handle, const char *value) {
    const char *end = value + strlen(value), *config, *config_end, *actions, *actions_end, *intervals, *intervals_end;
    if (!object(value, end, "config", &config, &config_end)
        || !object(config, config_end, "actions", &actions, &actions_end)
        || !object(config, config_end, "intervals", &intervals, &intervals_end))
        return reply("error:Invalid session configuration.");
    for (int i = 0; i < ACTIONS; i++) {
        const char *enabled = member(actions, actions_end, action_ids[i]);
        const char *seconds = member(intervals, intervals_end, action_ids[i]);
        handle->enabled[i] = enabled && strncmp(enabled, "true", 4) == 0;
        handle->intervals[i] = seconds ? atoi(seconds) : 0;
    }
    const char *minutes = member(config, config_end, "minutes");
    handle->minutes = minutes && *minutes != 'n' ? atoi(minutes) : 0;
    free(handle->settings);
    handle->settings = strdup(value);
    return reply("ok");
}

static char *snapshot(const license_handle *handle) {
    char *text = NULL;
    size_t size = 0;
    FILE *out = open_memstream(&text, &size);
    int total = handle->minutes * 60;
    fprintf(out, "{\"state\":\"%s\",\"seconds\":%d,\"total\":%d,\"elapsed\":0,\"locked\":true,\"error\":",
            handle->state, total, total);
    write_string(out, handle->error ? handle->error : "");
    fprintf(out, ",\"breakDue\":%s,\"activities\":[", handle->break_due ? "true" : "false");
    for (int i = 0, first = 1; i < ACTIONS; i++) {
        if (!handle->enabled[i]) continue;
        fprintf(out, "%s{\"id\":\"%s\",\"nextIn\":%d,\"outcome\":\"\",\"message\":\"\"}", first ? "" : ",", action_ids[i], handle->intervals[i]);
        first = 0;
    }
    fputs("]}", out);
    fclose(out);
    return text;
}

static void set_error(license_handle *handle, const char *state, const char *error) {
    strcpy(handle->state, state);
    free(handle->error);
    handle->error = error ? strdup(error) : NULL;
}

static char *handle_call(int operation, long long id, const char *value) {
    if (operation == 0) {
        license_handle *grown = realloc(handles, (size_t)(handle_count + 1) * sizeof *handles);
        if (!grown) return reply("error:Out of memory.");
        handles = grown;
        memset(&handles[handle_count], 0, sizeof *handles);
        handles[handle_count].open = 1;
        strcpy(handles[handle_count].state, "ready");
        char text[32];
        snprintf(text, sizeof text, "%lld", ++handle_count);
        return reply(text);
    }
    if (id < 1 || id > handle_count || !handles[id - 1].open) return reply("error:Unknown or closed subscription handle.");
    license_handle *handle = &handles[id - 1];
    switch (operation) {
    case 1: case 3: return reply("ok");
    case 2: handle->refused = 1; return reply("error:The subscription key was not accepted.");
    case 4: handle->refused = 0; return reply("ok");
    case 5: case 12: return reply("error:An active subscription is required to start a session.");
    case 6: return reply(handle->refused
        ? "{\"configured\":false,\"allowed\":false,\"message\":\"The last subscription key was not accepted. Enter a valid key.\",\"offlineUntil\":null}"
        : "{\"configured\":false,\"allowed\":false,\"message\":\"Enter your subscription key to start a session.\",\"offlineUntil\":null}");
    case 7:
        free(handle->error);
        free(handle->settings);
        memset(handle, 0, sizeof *handle);
        return reply("ok");
    case 10: return configure(handle, value);
    case 11: case 15: return reply("ok");
    case 13: set_error(handle, "ready", NULL); return reply("ok");
    case 14: return snapshot(handle);
    case 16: handle->break_due = 0; return reply("ok");
    case 17: handle->window = atoll(value); return reply("ok");
    case 18: set_error(handle, "error", value); return reply("ok");
    case 19: return reply("stand-in");
    default: return reply("error:Unsupported licensing operation.");
    }
}

char *iod_license_call(int operation, long long id, const char *value, int length) {
    char *copy = malloc((size_t)(length > 0 ? length : 0) + 1);
    if (!copy) return NULL;
    if (value && length > 0) memcpy(copy, value, (size_t)length);
    copy[length > 0 ? length : 0] = '\0';
    pthread_mutex_lock(&lock);
    char *result = handle_call(operation, id, copy);
    pthread_mutex_unlock(&lock);
    free(copy);
    return result;
}

void iod_license_free(char *value) { free(value); }
