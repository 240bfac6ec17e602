/*
 * mstask.c: a stand-in for the Windows Task Scheduler 1.0 service, written for
 * TelriDex.SchedulingAgent so that the library's COM calls run under Mono on Linux.
 *
 * Mono answers `new CTaskScheduler()` by calling CoCreateInstance in "ole32.dll",
 * which it loads as libole32.so: this file is that library (make -C stubs). It holds
 * the task scheduler, task, trigger and work item enumerator objects behind the
 * interfaces that src/TaskSchedulerInterop.cs declares, in their order.
 * Each task is a file NAME.job, in a format of this stand-in's own, in $TASKS_DIR
 * (else ./Tasks). Run starts the task's application through /bin/sh as a child of
 * the calling process. A method that the library never calls answers E_NOTIMPL,
 * and the property dialog of EditWorkItem, which belongs to Windows, is not rebuilt.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <pthread.h>
#include <signal.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t wchar16;
typedef void (*slot)(void);

#define S_OK				0
#define S_FALSE				1
#define E_NOTIMPL			((HRESULT)0x80004001)
#define E_NOINTERFACE			((HRESULT)0x80004002)
#define E_FAIL				((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG		((HRESULT)0x80040154)
#define HR_FILE_NOT_FOUND		((HRESULT)0x80070002)
#define HR_FILE_EXISTS			((HRESULT)0x80070050)
#define SCHED_S_TASK_READY		0x00041300
#define SCHED_S_TASK_RUNNING		0x00041301
#define SCHED_S_TASK_DISABLED		0x00041302
#define SCHED_S_TASK_HAS_NOT_RUN	0x00041303
#define SCHED_S_TASK_NOT_SCHEDULED	0x00041305
#define SCHED_S_TASK_NO_VALID_TRIGGERS	0x00041307
#define SCHED_E_TRIGGER_NOT_FOUND	((HRESULT)0x80041309)
#define SCHED_E_TASK_NOT_READY		((HRESULT)0x8004130A)
#define SCHED_E_TASK_NOT_RUNNING	((HRESULT)0x8004130B)
#define SCHED_E_ACCOUNT_INFORMATION_NOT_SET ((HRESULT)0x8004130F)

#define TASK_FLAG_DISABLED		0x4
#define TASK_TRIGGER_FLAG_HAS_END_DATE	0x1
#define TASK_TRIGGER_FLAG_DISABLED	0x4

enum { ONCE, DAILY, WEEKLY, MONTHLYDATE, MONTHLYDOW, ON_IDLE, AT_SYSTEMSTART, AT_LOGON };

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define SCHED_GUID(n)	{ 0x148BD500 + n, 0xA2AB, 0x11CE, { 0xB1, 0x1F, 0x00, 0xAA, 0x00, 0x53, 0x05, 0x03 } }
#define OLE_GUID(n)	{ n, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } }
static const GUID IID_IUnknown = OLE_GUID(0x0), IID_IPersistFile = OLE_GUID(0x10B),
	CLSID_CTaskScheduler = SCHED_GUID(0x2A), IID_ITaskScheduler = SCHED_GUID(0x27),
	IID_ITask = SCHED_GUID(0x24), IID_ITaskTrigger = SCHED_GUID(0x2B), IID_IEnumWorkItems = SCHED_GUID(0x28);

/* Win32 TASK_TRIGGER, laid out as TaskTrigger in TaskSchedulerInterop.cs */
typedef struct {
	uint16_t cbTriggerSize, Reserved1, wBeginYear, wBeginMonth, wBeginDay;
	uint16_t wEndYear, wEndMonth, wEndDay, wStartHour, wStartMinute;
	uint32_t MinutesDuration, MinutesInterval, rgFlags, TriggerType;
	union {
		struct { uint16_t DaysInterval; } Daily;
		struct { uint16_t WeeksInterval, rgfDaysOfTheWeek; } Weekly;
		struct { uint32_t rgfDays; uint16_t rgfMonths; } MonthlyDate;
		struct { uint16_t wWhichWeek, rgfDaysOfTheWeek, rgfMonths; } MonthlyDOW;
	} Type;
	uint16_t Reserved2, wRandomMinutesInterval;
} TASK_TRIGGER;
_Static_assert(sizeof(TASK_TRIGGER) == 48, "TASK_TRIGGER is 48 bytes");

typedef struct {
	uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

/* The head of every object: its first interface, reference count and destructor */
typedef struct object {
	const slot *vtbl;
	int refs;
	void (*destroy)(struct object *);
} object;

/* A task's file: this header (the run record first), the strings, then the triggers */
typedef struct {
	int32_t has_run, exit_code;
	int32_t priority, max_run_time, flags, has_account;
	int16_t retry_count, retry_interval, idle_wait, idle_deadline;
	int32_t trigger_count;
} job_header;

enum { COMMENT, CREATOR, APPLICATION, PARAMETERS, WORKING_DIRECTORY, ACCOUNT, STRINGS };

typedef struct {
	object base;			/* ITask */
	const slot *persist_vtbl;	/* IPersistFile */
	char *path;
	job_header h;
	wchar16 *str[STRINGS];
	TASK_TRIGGER *triggers;
} task;

#define PERSIST_TASK(p) ((task *)((char *)(p) - offsetof(task, persist_vtbl)))

typedef struct {
	object base;
	task *task;
	int index;
} trigger;

typedef struct {
	object base;
	char **names;
	int count, pos;
} enumerator;

/* The children that Run started and that have not been waited for */
struct run {
	struct run *next;
	pid_t pid;
	char *path;
};
static struct run *running;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* The vtables, in the method order of the C# declarations */
static const slot scheduler_vtbl[11], task_vtbl[44], persist_vtbl[9], trigger_vtbl[6], enumerator_vtbl[7];
static void destroy_task(object *o);
static object *new_object(size_t size, const slot *vtbl, void (*destroy)(object *));

/* Strings and files */
static size_t wlen(const wchar16 *s)
{
	size_t n = 0;
	while (s && s[n])
		n++;
	return n;
}

/* Copies a UTF-16 string with malloc, as the caller frees it; NULL gives "" */
static wchar16 *wdup(const wchar16 *s)
{
	size_t n = wlen(s);
	wchar16 *d = malloc((n + 1) * sizeof *d);
	if (n)
		memcpy(d, s, n * sizeof *d);
	d[n] = 0;
	return d;
}

static char *to_utf8(const wchar16 *s)
{
	size_t n = wlen(s), i, k = 0;
	char *d = malloc(n * 3 + 1);
	for (i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) {
			d[k++] = c;
		} else if (c < 0x800) {
			d[k++] = 0xC0 | c >> 6;
			d[k++] = 0x80 | (c & 0x3F);
		} else if (c < 0x10000) {
			d[k++] = 0xE0 | c >> 12;
			d[k++] = 0x80 | (c >> 6 & 0x3F);
			d[k++] = 0x80 | (c & 0x3F);
		} else {
			d[k++] = 0xF0 | c >> 18;
			d[k++] = 0x80 | (c >> 12 & 0x3F);
			d[k++] = 0x80 | (c >> 6 & 0x3F);
			d[k++] = 0x80 | (c & 0x3F);
		}
	}
	d[k] = 0;
	return d;
}

static wchar16 *from_utf8(const char *s)
{
	size_t n = strlen(s), i = 0, k = 0;
	wchar16 *d = malloc((n + 1) * sizeof *d);
	while (i < n) {
		uint32_t c = (unsigned char)s[i++];
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more)
			c &= 0x3F >> more;
		while (more-- > 0 && i < n)
			c = c << 6 | (s[i++] & 0x3F);
		if (c >= 0x10000) {
			c -= 0x10000;
			d[k++] = 0xD800 + (c >> 10);
			d[k++] = 0xDC00 + (c & 0x3FF);
		} else {
			d[k++] = c;
		}
	}
	d[k] = 0;
	return d;
}

/* The tasks folder: $TASKS_DIR, else ./Tasks, as a full path; made when missing */
static char *tasks_dir(void)
{
	const char *dir = getenv("TASKS_DIR");
	char *cwd = NULL, *path;
	if (!dir || !*dir)
		dir = "Tasks";
	if (*dir != '/')
		cwd = getcwd(NULL, 0);
	if (asprintf(&path, "%s%s%s", cwd ? cwd : "", cwd ? "/" : "", dir) < 0)
		abort();
	free(cwd);
	mkdir(path, 0777);
	return path;
}

static int is_job(const char *name)
{
	size_t len = strlen(name);
	return len > 4 && !strcmp(name + len - 4, ".job");
}

/* The file of a task named "NAME", "NAME.job" or by the full path that GetCurFile gives */
static char *task_path(const wchar16 *name)
{
	char *n = to_utf8(name), *dir, *path;
	if (strchr(n, '/'))
		return n;
	dir = tasks_dir();
	if (asprintf(&path, "%s/%s%s", dir, n, is_job(n) ? "" : ".job") < 0)
		abort();
	free(dir);
	free(n);
	return path;
}

/* Reads the run record of a task's file: whether a run has ended, and its exit code */
static int read_record(const char *path, int32_t record[2])
{
	FILE *f = fopen(path, "rb");
	int found = f && fread(record, sizeof *record, 2, f) == 2;
	if (f)
		fclose(f);
	return found && record[0];
}

static void write_record(const char *path, int32_t exit_code)
{
	int32_t record[2] = { 1, exit_code };
	FILE *f = fopen(path, "r+b");
	if (f) {
		fwrite(record, sizeof *record, 2, f);
		fclose(f);
	}
}

static task *new_task(char *path)
{
	task *t = (task *)new_object(sizeof *t, task_vtbl, destroy_task);
	int i;
	t->persist_vtbl = persist_vtbl;
	t->path = path;
	for (i = 0; i < STRINGS; i++)
		t->str[i] = wdup(NULL);
	t->triggers = malloc(sizeof *t->triggers);
	return t;
}

static task *load_task(char *path)
{
	FILE *f = fopen(path, "rb");
	task *t;
	int i;
	if (!f) {
		free(path);
		return NULL;
	}
	t = new_task(path);
	if (fread(&t->h, sizeof t->h, 1, f) == 1) {
		for (i = 0; i < STRINGS; i++) {
			uint32_t n = 0;
			if (fread(&n, sizeof n, 1, f) == 1) {
				free(t->str[i]);
				t->str[i] = calloc(n + 1, sizeof(wchar16));
				n = fread(t->str[i], sizeof(wchar16), n, f);
			}
		}
		t->triggers = realloc(t->triggers, (t->h.trigger_count + 1) * sizeof *t->triggers);
		t->h.trigger_count = fread(t->triggers, sizeof *t->triggers, t->h.trigger_count, f);
	}
	fclose(f);
	return t;
}

/* Writes the task's file; the run record on disk stays as it is */
static HRESULT save_task(task *t)
{
	FILE *f;
	int i, ok;
	int32_t record[2] = { 0, 0 };
	pthread_mutex_lock(&lock);
	read_record(t->path, record);
	t->h.has_run = record[0];
	t->h.exit_code = record[1];
	f = fopen(t->path, "wb");
	ok = f && fwrite(&t->h, sizeof t->h, 1, f) == 1;
	for (i = 0; ok && i < STRINGS; i++) {
		uint32_t n = wlen(t->str[i]);
		ok = fwrite(&n, sizeof n, 1, f) == 1 && fwrite(t->str[i], sizeof(wchar16), n, f) == n;
	}
	ok = ok && fwrite(t->triggers, sizeof *t->triggers, t->h.trigger_count, f) == (size_t)t->h.trigger_count;
	if (f && fclose(f))
		ok = 0;
	pthread_mutex_unlock(&lock);
	return ok ? S_OK : E_FAIL;
}

/* Schedules */
static long days_from_civil(int y, int m, int d)
{
	long era, yoe, doy;
	y -= m <= 2;
	era = (y >= 0 ? y : y - 399) / 400;
	yoe = y - era * 400;
	doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
	return era * 146097 + yoe * 365 + yoe / 4 - yoe / 100 + doy - 719468;
}

static void civil_from_days(long z, int *y, int *m, int *d)
{
	long era, doe, yoe, doy, mp;
	z += 719468;
	era = (z >= 0 ? z : z - 146096) / 146097;
	doe = z - era * 146097;
	yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365;
	doy = doe - (365 * yoe + yoe / 4 - yoe / 100);
	mp = (5 * doy + 2) / 153;
	*d = doy - (153 * mp + 2) / 5 + 1;
	*m = mp < 10 ? mp + 3 : mp - 9;
	*y = yoe + era * 400 + (*m <= 2);
}

static int day_of_week(long z)
{
	return ((z + 4) % 7 + 7) % 7;
}

/* Whether a time trigger fires on day z (days since 1/1/1970), begin being its begin date */
static int fires_on(const TASK_TRIGGER *t, long z, long begin)
{
	int y, m, d, next_y, next_m, next_d, dow = day_of_week(z);
	civil_from_days(z, &y, &m, &d);
	switch (t->TriggerType) {
	case ONCE:
		return z == begin;
	case DAILY:
		return (z - begin) % (t->Type.Daily.DaysInterval ? t->Type.Daily.DaysInterval : 1) == 0;
	case WEEKLY:
		return (z - begin) / 7 % (t->Type.Weekly.WeeksInterval ? t->Type.Weekly.WeeksInterval : 1) == 0
			&& t->Type.Weekly.rgfDaysOfTheWeek >> dow & 1;
	case MONTHLYDATE:
		return t->Type.MonthlyDate.rgfMonths >> (m - 1) & 1 && t->Type.MonthlyDate.rgfDays >> (d - 1) & 1;
	case MONTHLYDOW:
		civil_from_days(z + 7, &next_y, &next_m, &next_d);
		return t->Type.MonthlyDOW.rgfMonths >> (m - 1) & 1 && t->Type.MonthlyDOW.rgfDaysOfTheWeek >> dow & 1
			&& (t->Type.MonthlyDOW.wWhichWeek == 5 ? next_m != m : (d - 1) / 7 + 1 == t->Type.MonthlyDOW.wWhichWeek);
	}
	return 0;
}

/* The first minute, not before now (minutes since 1/1/1970), at which an enabled time trigger fires, else -1 */
static long long next_fire(const TASK_TRIGGER *t, long long now)
{
	long begin = days_from_civil(t->wBeginYear, t->wBeginMonth, t->wBeginDay), z, first, last;
	long long best = -1;
	if (t->TriggerType > MONTHLYDOW || t->rgFlags & TASK_TRIGGER_FLAG_DISABLED)
		return -1;
	/* a start of an earlier day can still repeat after now */
	first = now / 1440 - t->MinutesDuration / 1440 - 1;
	if (first < begin)
		first = begin;
	last = t->rgFlags & TASK_TRIGGER_FLAG_HAS_END_DATE
		? days_from_civil(t->wEndYear, t->wEndMonth, t->wEndDay) : first + 146097;
	for (z = first; z <= last; z++) {
		long long start = z * 1440LL + t->wStartHour * 60 + t->wStartMinute, repeat;
		if (!fires_on(t, z, begin))
			continue;
		if (start >= now) {
			if (best < 0 || start < best)
				best = start;
			break;
		}
		if (t->MinutesInterval) {
			repeat = start + (now - start + t->MinutesInterval - 1) / t->MinutesInterval * t->MinutesInterval;
			if (repeat - start < t->MinutesDuration && (best < 0 || repeat < best))
				best = repeat;
		}
	}
	return best;
}

static const char *day_names[] = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
static const char *month_names[] = { "January", "February", "March", "April", "May", "June", "July",
	"August", "September", "October", "November", "December" };
static const char *week_names[] = { "First", "Second", "Third", "Fourth", "Last" };

#define ADD(...) (k += snprintf(s + k, sizeof s - k, __VA_ARGS__))

/* Appends the names (or numbers, from 1) of the bits that are set, joined by ", " */
static int add_names(char *s, size_t size, uint32_t bits, int count, const char **names)
{
	int i, k = 0;
	for (i = 0; i < count; i++)
		if (bits >> i & 1) {
			const char *comma = k ? ", " : "";
			k += names ? snprintf(s + k, size - k, "%s%s", comma, names[i]) : snprintf(s + k, size - k, "%s%d", comma, i + 1);
		}
	return k;
}

/* One English line made from the trigger's fields */
static wchar16 *describe(const TASK_TRIGGER *t)
{
	char s[1024];
	int k = 0;
	switch (t->TriggerType) {
	case ON_IDLE:
		ADD("When idle");
		break;
	case AT_SYSTEMSTART:
		ADD("At system startup");
		break;
	case AT_LOGON:
		ADD("At logon");
		break;
	default:
		ADD("At %02d:%02d", t->wStartHour, t->wStartMinute);
		switch (t->TriggerType) {
		case DAILY:
			if (t->Type.Daily.DaysInterval == 1)
				ADD(" every day");
			else
				ADD(" every %d days", t->Type.Daily.DaysInterval);
			break;
		case WEEKLY:
			ADD(" every ");
			k += add_names(s + k, sizeof s - k, t->Type.Weekly.rgfDaysOfTheWeek, 7, day_names);
			if (t->Type.Weekly.WeeksInterval == 1)
				ADD(" of every week");
			else
				ADD(" of every %d weeks", t->Type.Weekly.WeeksInterval);
			break;
		case MONTHLYDATE:
			ADD(" on day ");
			k += add_names(s + k, sizeof s - k, t->Type.MonthlyDate.rgfDays, 31, NULL);
			ADD(" of ");
			k += add_names(s + k, sizeof s - k, t->Type.MonthlyDate.rgfMonths, 12, month_names);
			break;
		case MONTHLYDOW:
			ADD(" on the %s ", t->Type.MonthlyDOW.wWhichWeek >= 1 && t->Type.MonthlyDOW.wWhichWeek <= 5
				? week_names[t->Type.MonthlyDOW.wWhichWeek - 1] : "?");
			k += add_names(s + k, sizeof s - k, t->Type.MonthlyDOW.rgfDaysOfTheWeek, 7, day_names);
			ADD(" of ");
			k += add_names(s + k, sizeof s - k, t->Type.MonthlyDOW.rgfMonths, 12, month_names);
			break;
		}
		ADD("%s %d/%d/%d", t->TriggerType == ONCE ? " on" : ", starting", t->wBeginMonth, t->wBeginDay, t->wBeginYear);
		if (t->rgFlags & TASK_TRIGGER_FLAG_HAS_END_DATE)
			ADD(", ending %d/%d/%d", t->wEndMonth, t->wEndDay, t->wEndYear);
		if (t->MinutesInterval)
			ADD(", every %u minutes for %u minutes", t->MinutesInterval, t->MinutesDuration);
	}
	if (t->rgFlags & TASK_TRIGGER_FLAG_DISABLED)
		ADD(" (disabled)");
	return from_utf8(s);
}

/* Running */
static struct run **find_run(const char *path)
{
	struct run **r;
	for (r = &running; *r; r = &(*r)->next)
		if (!strcmp((*r)->path, path))
			return r;
	return NULL;
}

/* Whether the task's child still runs; once it has ended (or waited for), its exit status is the task's last exit code. Under lock. */
static int still_running(const char *path, int wait)
{
	struct run **r = find_run(path), *done;
	int status = 0;
	if (!r)
		return 0;
	if (waitpid((*r)->pid, &status, wait ? 0 : WNOHANG) == 0)
		return 1;
	write_record(path, WIFSIGNALED(status) ? 128 + WTERMSIG(status) : WEXITSTATUS(status));
	done = *r;
	*r = done->next;
	free(done->path);
	free(done);
	return 0;
}

/* Objects */
static HRESULT NotImpl(void)
{
	return E_NOTIMPL;
}

static uint32_t AddRef(object *o)
{
	return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
}

static uint32_t Release(object *o)
{
	int n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
	if (!n)
		o->destroy(o);
	return n;
}

/* QueryInterface of an object with one interface besides IUnknown */
static HRESULT query(object *o, const GUID *iid, const GUID *own, void **ppv)
{
	if (memcmp(iid, &IID_IUnknown, sizeof *iid) && memcmp(iid, own, sizeof *iid)) {
		*ppv = NULL;
		return E_NOINTERFACE;
	}
	*ppv = o;
	AddRef(o);
	return S_OK;
}

static void destroy_plain(object *o)
{
	free(o);
}

static object *new_object(size_t size, const slot *vtbl, void (*destroy)(object *))
{
	object *o = calloc(1, size);
	o->vtbl = vtbl;
	o->refs = 1;
	o->destroy = destroy;
	return o;
}

/* Hands back the object under the interface asked for, and lets go of the caller's own reference */
static HRESULT hand_out(object *o, HRESULT (*qi)(object *, const GUID *, void **), const GUID *iid, void **ppv)
{
	HRESULT hr = qi(o, iid, ppv);
	Release(o);
	return hr;
}

/* ITaskScheduler */
static HRESULT SchedulerQI(object *o, const GUID *iid, void **ppv)
{
	return query(o, iid, &IID_ITaskScheduler, ppv);
}

static HRESULT TaskQI(object *o, const GUID *iid, void **ppv);

static void destroy_enumerator(object *o)
{
	enumerator *e = (enumerator *)o;
	while (e->count)
		free(e->names[--e->count]);
	free(e->names);
	free(e);
}

static HRESULT Enum(object *s, object **ppEnum)
{
	enumerator *e = (enumerator *)new_object(sizeof *e, enumerator_vtbl, destroy_enumerator);
	char *dir = tasks_dir();
	DIR *d = opendir(dir);
	struct dirent *de;
	while (d && (de = readdir(d))) {
		if (is_job(de->d_name)) {
			e->names = realloc(e->names, (e->count + 1) * sizeof *e->names);
			e->names[e->count++] = strdup(de->d_name);
		}
	}
	if (d)
		closedir(d);
	free(dir);
	*ppEnum = &e->base;
	return S_OK;
}

static HRESULT Activate(object *s, const wchar16 *name, const GUID *iid, void **ppunk)
{
	task *t = load_task(task_path(name));
	*ppunk = NULL;
	return t ? hand_out(&t->base, TaskQI, iid, ppunk) : HR_FILE_NOT_FOUND;
}

static HRESULT Delete(object *s, const wchar16 *name)
{
	char *path = task_path(name);
	int gone = unlink(path);
	free(path);
	return gone ? HR_FILE_NOT_FOUND : S_OK;
}

static HRESULT NewWorkItem(object *s, const wchar16 *name, const GUID *clsid, const GUID *iid, void **ppunk)
{
	char *path = task_path(name);
	task *t;
	*ppunk = NULL;
	if (!access(path, F_OK)) {
		free(path);
		return HR_FILE_EXISTS;
	}
	t = new_task(path);
	t->h.priority = 0x20;
	t->h.max_run_time = 259200000;
	t->h.idle_wait = 10;
	t->h.idle_deadline = 60;
	return hand_out(&t->base, TaskQI, iid, ppunk);
}

static const slot scheduler_vtbl[] = {
	(slot)SchedulerQI, (slot)AddRef, (slot)Release,
	(slot)NotImpl /* SetTargetComputer */, (slot)NotImpl /* GetTargetComputer */,
	(slot)Enum, (slot)Activate, (slot)Delete, (slot)NewWorkItem,
	(slot)NotImpl /* AddWorkItem */, (slot)NotImpl /* IsOfType */,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **ppv)
{
	*ppv = NULL;
	if (memcmp(clsid, &CLSID_CTaskScheduler, sizeof *clsid))
		return REGDB_E_CLASSNOTREG;
	return hand_out(new_object(sizeof(object), scheduler_vtbl, destroy_plain), SchedulerQI, iid, ppv);
}

/* IEnumWorkItems */
static HRESULT EnumQI(object *o, const GUID *iid, void **ppv)
{
	return query(o, iid, &IID_IEnumWorkItems, ppv);
}

/* Hands back a malloc'ed array of up to celt malloc'ed "NAME.job" */
static HRESULT Next(enumerator *e, int32_t celt, wchar16 ***names, int32_t *fetched)
{
	int n = 0;
	*names = NULL;
	while (n < celt && e->pos < e->count) {
		*names = realloc(*names, (n + 1) * sizeof **names);
		(*names)[n++] = from_utf8(e->names[e->pos++]);
	}
	*fetched = n;
	return n == celt ? S_OK : S_FALSE;
}

static HRESULT Reset(enumerator *e)
{
	e->pos = 0;
	return S_OK;
}

static const slot enumerator_vtbl[] = {
	(slot)EnumQI, (slot)AddRef, (slot)Release,
	(slot)Next, (slot)NotImpl /* Skip */, (slot)Reset, (slot)NotImpl /* Clone */,
};

/* ITaskTrigger */
static HRESULT TriggerQI(object *o, const GUID *iid, void **ppv)
{
	return query(o, iid, &IID_ITaskTrigger, ppv);
}

static void destroy_trigger(object *o)
{
	Release(&((trigger *)o)->task->base);
	free(o);
}

static HRESULT new_trigger(task *t, int index, object **pp)
{
	trigger *tr = (trigger *)new_object(sizeof *tr, trigger_vtbl, destroy_trigger);
	tr->task = t;
	tr->index = index;
	AddRef(&t->base);
	*pp = &tr->base;
	return S_OK;
}

/* The task's trigger i, else NULL */
static TASK_TRIGGER *trigger_at(task *t, int i)
{
	return i >= 0 && i < t->h.trigger_count ? &t->triggers[i] : NULL;
}

static HRESULT TriggerSetTrigger(trigger *tr, const TASK_TRIGGER *src)
{
	TASK_TRIGGER *t = trigger_at(tr->task, tr->index);
	if (!t)
		return SCHED_E_TRIGGER_NOT_FOUND;
	*t = *src;
	return S_OK;
}

static HRESULT TriggerGetTrigger(trigger *tr, TASK_TRIGGER *dst)
{
	TASK_TRIGGER *t = trigger_at(tr->task, tr->index);
	if (!t)
		return SCHED_E_TRIGGER_NOT_FOUND;
	*dst = *t;
	return S_OK;
}

static HRESULT GetTriggerString(task *t, int16_t i, wchar16 **s);

static HRESULT TriggerGetTriggerString(trigger *tr, wchar16 **s)
{
	return GetTriggerString(tr->task, tr->index, s);
}

static const slot trigger_vtbl[] = {
	(slot)TriggerQI, (slot)AddRef, (slot)Release,
	(slot)TriggerSetTrigger, (slot)TriggerGetTrigger, (slot)TriggerGetTriggerString,
};

/* ITask */
static HRESULT TaskQI(object *o, const GUID *iid, void **ppv)
{
	if (!memcmp(iid, &IID_IPersistFile, sizeof *iid)) {
		*ppv = &((task *)o)->persist_vtbl;
		AddRef(o);
		return S_OK;
	}
	return query(o, iid, &IID_ITask, ppv);
}

static void destroy_task(object *o)
{
	task *t = (task *)o;
	int i;
	for (i = 0; i < STRINGS; i++)
		free(t->str[i]);
	free(t->triggers);
	free(t->path);
	free(t);
}

static HRESULT CreateTrigger(task *t, int16_t *index, object **pp)
{
	TASK_TRIGGER *n;
	t->triggers = realloc(t->triggers, (t->h.trigger_count + 1) * sizeof *t->triggers);
	n = &t->triggers[t->h.trigger_count];
	memset(n, 0, sizeof *n);
	n->cbTriggerSize = sizeof *n;
	*index = t->h.trigger_count++;
	return new_trigger(t, *index, pp);
}

static HRESULT DeleteTrigger(task *t, int16_t i)
{
	if (!trigger_at(t, i))
		return SCHED_E_TRIGGER_NOT_FOUND;
	memmove(&t->triggers[i], &t->triggers[i + 1], (--t->h.trigger_count - i) * sizeof *t->triggers);
	return S_OK;
}

static HRESULT GetTriggerCount(task *t, int16_t *count)
{
	*count = t->h.trigger_count;
	return S_OK;
}

static HRESULT GetTrigger(task *t, int16_t i, object **pp)
{
	*pp = NULL;
	if (!trigger_at(t, i))
		return SCHED_E_TRIGGER_NOT_FOUND;
	return new_trigger(t, i, pp);
}

static HRESULT GetTriggerString(task *t, int16_t i, wchar16 **s)
{
	TASK_TRIGGER *tr = trigger_at(t, i);
	*s = tr ? describe(tr) : NULL;
	return tr ? S_OK : SCHED_E_TRIGGER_NOT_FOUND;
}

static HRESULT GetNextRunTime(task *t, SYSTEMTIME *st)
{
	time_t clock = time(NULL);
	struct tm tm;
	long long now, best = -1, next;
	int i, y, m, d;
	memset(st, 0, sizeof *st);
	if (t->h.flags & TASK_FLAG_DISABLED)
		return SCHED_S_TASK_DISABLED;
	localtime_r(&clock, &tm);
	now = days_from_civil(tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_mday) * 1440LL + tm.tm_hour * 60 + tm.tm_min + (tm.tm_sec > 0);
	for (i = 0; i < t->h.trigger_count; i++) {
		next = next_fire(&t->triggers[i], now);
		if (next >= 0 && (best < 0 || next < best))
			best = next;
	}
	if (best < 0)
		return SCHED_S_TASK_NO_VALID_TRIGGERS;
	civil_from_days(best / 1440, &y, &m, &d);
	st->wYear = y;
	st->wMonth = m;
	st->wDay = d;
	st->wDayOfWeek = day_of_week(best / 1440);
	st->wHour = best % 1440 / 60;
	st->wMinute = best % 60;
	return S_OK;
}

static HRESULT SetIdleWait(task *t, int16_t idle, int16_t deadline)
{
	t->h.idle_wait = idle;
	t->h.idle_deadline = deadline;
	return S_OK;
}

static HRESULT GetIdleWait(task *t, int16_t *idle, int16_t *deadline)
{
	*idle = t->h.idle_wait;
	*deadline = t->h.idle_deadline;
	return S_OK;
}

/* Starts "application parameters" through /bin/sh, in the working directory where one is set, in a process group of its own */
static HRESULT Run(task *t)
{
	char *app = to_utf8(t->str[APPLICATION]), *params = to_utf8(t->str[PARAMETERS]);
	char *dir = to_utf8(t->str[WORKING_DIRECTORY]), *cmd = NULL;
	HRESULT hr = SCHED_E_TASK_NOT_READY;
	struct run *r;
	pid_t pid;
	if (*app && asprintf(&cmd, "%s %s", app, params) >= 0) {
		pid = fork();
		if (pid == 0) {
			setpgid(0, 0);
			if (*dir && chdir(dir))
				_exit(127);
			execl("/bin/sh", "sh", "-c", cmd, (char *)NULL);
			_exit(127);
		}
		hr = pid < 0 ? E_FAIL : S_OK;
		if (pid > 0) {
			setpgid(pid, pid);
			r = malloc(sizeof *r);
			r->pid = pid;
			r->path = strdup(t->path);
			pthread_mutex_lock(&lock);
			r->next = running;
			running = r;
			pthread_mutex_unlock(&lock);
		}
	}
	free(cmd);
	free(app);
	free(params);
	free(dir);
	return hr;
}

/* Ends the task's running child and what it started (SIGTERM to its process group), then waits for it */
static HRESULT Terminate(task *t)
{
	struct run **r;
	pthread_mutex_lock(&lock);
	r = still_running(t->path, 0) ? find_run(t->path) : NULL;
	if (r) {
		kill(-(*r)->pid, SIGTERM);
		still_running(t->path, 1);
	}
	pthread_mutex_unlock(&lock);
	return r ? S_OK : SCHED_E_TASK_NOT_RUNNING;
}

static HRESULT EditWorkItem(task *t, void *parent, int32_t reserved)
{
	fprintf(stderr, "Task Scheduler stand-in: no property dialog here for the task %s\n", t->path);
	return S_OK;
}

static HRESULT GetStatus(task *t, HRESULT *status)
{
	int32_t record[2];
	pthread_mutex_lock(&lock);
	if (still_running(t->path, 0))
		*status = SCHED_S_TASK_RUNNING;
	else if (t->h.flags & TASK_FLAG_DISABLED)
		*status = SCHED_S_TASK_DISABLED;
	else if (!t->h.trigger_count)
		*status = SCHED_S_TASK_NOT_SCHEDULED;
	else if (!read_record(t->path, record))
		*status = SCHED_S_TASK_HAS_NOT_RUN;
	else
		*status = SCHED_S_TASK_READY;
	pthread_mutex_unlock(&lock);
	return S_OK;
}

static HRESULT GetExitCode(task *t, int32_t *exit_code)
{
	int32_t record[2];
	int has_run;
	pthread_mutex_lock(&lock);
	still_running(t->path, 0);
	has_run = read_record(t->path, record);
	pthread_mutex_unlock(&lock);
	*exit_code = has_run ? record[1] : 0;
	return has_run ? S_OK : SCHED_S_TASK_HAS_NOT_RUN;
}

#define STRING_PROPERTY(Name, i) \
	static HRESULT Set##Name(task *t, const wchar16 *s) { free(t->str[i]); t->str[i] = wdup(s); return S_OK; } \
	static HRESULT Get##Name(task *t, wchar16 **s) { *s = wdup(t->str[i]); return S_OK; }
STRING_PROPERTY(Comment, COMMENT)
STRING_PROPERTY(Creator, CREATOR)
STRING_PROPERTY(ApplicationName, APPLICATION)
STRING_PROPERTY(Parameters, PARAMETERS)
STRING_PROPERTY(WorkingDirectory, WORKING_DIRECTORY)

#define NUMBER_PROPERTY(Name, type, field) \
	static HRESULT Set##Name(task *t, type v) { t->h.field = v; return S_OK; } \
	static HRESULT Get##Name(task *t, type *v) { *v = t->h.field; return S_OK; }
NUMBER_PROPERTY(ErrorRetryCount, int16_t, retry_count)
NUMBER_PROPERTY(ErrorRetryInterval, int16_t, retry_interval)
NUMBER_PROPERTY(Flags, int32_t, flags)
NUMBER_PROPERTY(Priority, int32_t, priority)
NUMBER_PROPERTY(MaxRunTime, int32_t, max_run_time)

/* Keeps the account name; the password is not kept */
static HRESULT SetAccountInformation(task *t, const wchar16 *name, const wchar16 *password)
{
	free(t->str[ACCOUNT]);
	t->str[ACCOUNT] = wdup(name);
	t->h.has_account = 1;
	return S_OK;
}

static HRESULT GetAccountInformation(task *t, wchar16 **name)
{
	*name = t->h.has_account ? wdup(t->str[ACCOUNT]) : NULL;
	return t->h.has_account ? S_OK : SCHED_E_ACCOUNT_INFORMATION_NOT_SET;
}

static const slot task_vtbl[] = {
	(slot)TaskQI, (slot)AddRef, (slot)Release,
	(slot)CreateTrigger, (slot)DeleteTrigger, (slot)GetTriggerCount, (slot)GetTrigger, (slot)GetTriggerString,
	(slot)NotImpl /* GetRunTimes */, (slot)GetNextRunTime, (slot)SetIdleWait, (slot)GetIdleWait,
	(slot)Run, (slot)Terminate, (slot)EditWorkItem, (slot)NotImpl /* GetMostRecentRunTime */,
	(slot)GetStatus, (slot)GetExitCode, (slot)SetComment, (slot)GetComment, (slot)SetCreator, (slot)GetCreator,
	(slot)NotImpl /* SetWorkItemData */, (slot)NotImpl /* GetWorkItemData */,
	(slot)SetErrorRetryCount, (slot)GetErrorRetryCount, (slot)SetErrorRetryInterval, (slot)GetErrorRetryInterval,
	(slot)SetFlags, (slot)GetFlags, (slot)SetAccountInformation, (slot)GetAccountInformation,
	(slot)SetApplicationName, (slot)GetApplicationName, (slot)SetParameters, (slot)GetParameters,
	(slot)SetWorkingDirectory, (slot)GetWorkingDirectory, (slot)SetPriority, (slot)GetPriority,
	(slot)NotImpl /* SetTaskFlags */, (slot)NotImpl /* GetTaskFlags */, (slot)SetMaxRunTime, (slot)GetMaxRunTime,
};

/* IPersistFile */
static HRESULT PersistQI(void *p, const GUID *iid, void **ppv)
{
	return TaskQI(&PERSIST_TASK(p)->base, iid, ppv);
}

static uint32_t PersistAddRef(void *p)
{
	return AddRef(&PERSIST_TASK(p)->base);
}

static uint32_t PersistRelease(void *p)
{
	return Release(&PERSIST_TASK(p)->base);
}

/* Writes the task's own file; the library always hands in null */
static HRESULT Save(void *p, const wchar16 *file, int32_t remember)
{
	return save_task(PERSIST_TASK(p));
}

static HRESULT GetCurFile(void *p, wchar16 **file)
{
	*file = from_utf8(PERSIST_TASK(p)->path);
	return S_OK;
}

static const slot persist_vtbl[] = {
	(slot)PersistQI, (slot)PersistAddRef, (slot)PersistRelease,
	(slot)NotImpl /* GetClassID */, (slot)NotImpl /* IsDirty */, (slot)NotImpl /* Load */,
	(slot)Save, (slot)NotImpl /* SaveCompleted */, (slot)GetCurFile,
};
