/*
 * Stand-in for the 3Trak Ball Data SDK (pdsdll) and its camera service, so that PdsLaunchMonitor's
 * own code can run without the device. Built with gcc into pdsdll.dll (an ELF shared library under
 * the file name the bridge looks for in Bridge:TrakPath):
 *   gcc -shared -fPIC -o stubs/pds/pdsdll.dll stubs/pds/pdsdll.c
 * Only the functions PdsLaunchMonitor calls are here, with the signatures of PdsNative.cs.
 *
 * Shots come from shots.txt beside the library, one a line: velocity m/s, VLA, HLA, spin rev/s,
 * spin axis rifle, side, back, spin confidence, trajectory confidence, then optionally the club's
 * pre-impact speed, post-impact speed, horizontal path, vertical path, face angle, lateral offset
 * and one confidence for them all. Each arm in mode 0 or 1 makes the next line's shot ready about
 * a second later, once. Each call that changes state is printed to stderr.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

typedef struct { float values[12]; } TClubData;

typedef struct {
    double vel, vla, hla, spin_rps, rifle, side, back;
    float spin_conf, traj_conf;
    int has_club;
    float club[6], club_conf;
} Shot;

static FILE *shots;
static Shot pending, last;
static int armed, has_pending, shot_index;
static double ready_at;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* Reads the next shot line of shots.txt; 0 when none is left. */
static int next_shot(Shot *shot)
{
    char line[512];
    while (shots && fgets(line, sizeof line, shots)) {
        memset(shot, 0, sizeof *shot);
        int n = sscanf(line, "%lf %lf %lf %lf %lf %lf %lf %f %f %f %f %f %f %f %f %f",
                       &shot->vel, &shot->vla, &shot->hla, &shot->spin_rps, &shot->rifle, &shot->side,
                       &shot->back, &shot->spin_conf, &shot->traj_conf, &shot->club[0], &shot->club[1],
                       &shot->club[2], &shot->club[3], &shot->club[4], &shot->club[5], &shot->club_conf);
        if (n >= 9) {
            shot->has_club = n == 16;
            return 1;
        }
    }
    return 0;
}

int pdsdll_init(const char *pds_addr)
{
    Dl_info info;
    char path[4096];
    (void)pds_addr;
    if (!dladdr((void *)pdsdll_init, &info)) return 0;
    snprintf(path, sizeof path - 16, "%s", info.dli_fname);
    char *slash = strrchr(path, '/');
    strcpy(slash ? slash + 1 : path, "shots.txt");
    shots = fopen(path, "r");
    fprintf(stderr, "pdsdll: init (%s %s)\n", path, shots ? "opened" : "missing");
    return 1;
}

int pdsdll_deinit(void)
{
    fprintf(stderr, "pdsdll: deinit\n");
    if (shots) fclose(shots);
    shots = NULL;
    return 1;
}

int pdsdll_connected(void) { return 1; }

int pdsdll_arm(int mode)
{
    fprintf(stderr, "pdsdll: arm(%d)\n", mode);
    if (mode != 0 && mode != 1) return 1;
    armed = 1;
    if (!has_pending) has_pending = next_shot(&pending);
    ready_at = now() + 1.0;
    return 1;
}

int pdsdll_disarm(void)
{
    fprintf(stderr, "pdsdll: disarm\n");
    armed = 0;
    return 1;
}

int pdsdll_shot(double *launch_angle, double *slice_angle, double *vel, double *spin_rps, double *spin_axis,
                unsigned char *shot_path, int *index, float *spin_conf, float *traj_conf, int *camera_count)
{
    if (!armed || !has_pending || now() < ready_at) return 0;
    last = pending;
    has_pending = 0;
    *launch_angle = last.vla;
    *slice_angle = last.hla;
    *vel = last.vel;
    *spin_rps = last.spin_rps;
    spin_axis[0] = last.rifle;
    spin_axis[1] = last.side;
    spin_axis[2] = last.back;
    snprintf((char *)shot_path, 512, "shots.txt");
    *index = ++shot_index;
    *spin_conf = last.spin_conf;
    *traj_conf = last.traj_conf;
    *camera_count = 3;
    return 1;
}

int pdsdll_shotextradata(double *raw_traj, double *raw_spin, int *ball_count, int *valid_ball_count,
                         double *overall_conf)
{
    memset(raw_traj, 0, 4 * sizeof *raw_traj);
    memset(raw_spin, 0, 4 * sizeof *raw_spin);
    *ball_count = *valid_ball_count = 1;
    *overall_conf = last.traj_conf;
    return 1;
}

/* Club values in TClubData order, each followed by its confidence further down; 0 means none. */
unsigned char pdsdll_getclubdata(TClubData *club)
{
    memset(club, 0, sizeof *club);
    if (last.has_club)
        for (int i = 0; i < 6; i++) {
            club->values[i] = last.club[i];
            club->values[6 + i] = last.club_conf;
        }
    return 1;
}

void pdsdll_sethandedness(int handedness) { fprintf(stderr, "pdsdll: sethandedness(%d)\n", handedness); }

void pdsdll_setgameversion(int game_version) { fprintf(stderr, "pdsdll: setgameversion(%d)\n", game_version); }

int pdsdll_getteeposition(float *x, float *y, float *z)
{
    *x = *y = *z = 0;
    return armed && has_pending ? 1 : 0;
}

int pdsdll_getcameracount(void) { return 3; }

int pdsdll_getcamerastatus(int cam_id) { return cam_id >= 0 && cam_id < 3 ? 1 : -1; }

int pdsdll_setsystemconfig(int mode, int val)
{
    fprintf(stderr, "pdsdll: setsystemconfig(%d, %d)\n", mode, val);
    return 1;
}

int pdsdll_exitballdata(void)
{
    fprintf(stderr, "pdsdll: exitballdata\n");
    return 1;
}
