/*
 * Stand-in for libaes_access, the money handler maker's native library over its USB daemon, which
 * the kiosk's PaylinkLinuxDriver binds by P/Invoke; written from that caller, with just the entry
 * points it calls, their signatures and block layouts. It plays one unit: money inserted counts
 * into CurrentValue only while the interface is enabled and the acceptors are not inhibited;
 * PayOut pays from a hopper float, LastPayStatus reports ongoing, then finished (or empty when the
 * float ran short), and CurrentPaid grows by what was paid; NextEvent hands out queued events.
 * StandInInsert, StandInQueueEvent and StandInSetFloat are its other side, for tests only.
 * Build: gcc -shared -fPIC -o libaes_access.so aes_access.c -lpthread
 */
#include <pthread.h>
#include <string.h>

#define PAY_ONGOING 0
#define PAY_FINISHED 1
#define PAY_EMPTY (-1)
#define QUEUE 64

#pragma pack(push, 1)
typedef struct {
    int EventCode, RawEvent, DispenserEvent, Index;
} EventDetailBlock;

typedef struct {
    int Unit, Status, InterfaceNumber, UnitAddress, Value, Count, Inhibit, NotesToDump,
        CoinCount, CoinCountStatus, SerialNumber;
    char *Description;
} DispenserBlock;
#pragma pack(pop)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int enabled, inhibited;
static int value_in, paid, hopper, payout_left, pay_status = PAY_FINISHED;
static int events[QUEUE], first, count, index_out;

int OpenMHEVersion(int version) { return 0; }

int EnableInterface(void) { pthread_mutex_lock(&lock); enabled = 1; pthread_mutex_unlock(&lock); return 0; }

int DisableInterface(void) { pthread_mutex_lock(&lock); enabled = 0; pthread_mutex_unlock(&lock); return 0; }

void GarvidexInhibitAcceptors(void) { pthread_mutex_lock(&lock); inhibited = 1; pthread_mutex_unlock(&lock); }

void GarvidexUninhibitAcceptors(void) { pthread_mutex_lock(&lock); inhibited = 0; pthread_mutex_unlock(&lock); }

int CurrentValue(void) { pthread_mutex_lock(&lock); int v = value_in; pthread_mutex_unlock(&lock); return v; }

int CurrentPaid(void) { pthread_mutex_lock(&lock); int v = paid; pthread_mutex_unlock(&lock); return v; }

int AvailableValue(void) { pthread_mutex_lock(&lock); int v = hopper; pthread_mutex_unlock(&lock); return v; }

int PayOut(int amount)
{
    pthread_mutex_lock(&lock);
    payout_left = amount;
    pay_status = PAY_ONGOING;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* The payout runs while it is asked after: the first ask pays what the float holds. */
int LastPayStatus(void)
{
    pthread_mutex_lock(&lock);
    int status = pay_status;
    if (status == PAY_ONGOING) {
        int coins = payout_left < hopper ? payout_left : hopper;
        hopper -= coins;
        paid += coins;
        pay_status = coins < payout_left ? PAY_EMPTY : PAY_FINISHED;
        payout_left = 0;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

/* The unit's lights: nothing reads them back. */
void IndicatorOn(int output) { }

void IndicatorOff(int output) { }

/* Returns the next queued event's code, 0 (IMHEI_NULL) when the queue is empty. */
int NextEvent(EventDetailBlock *edb)
{
    pthread_mutex_lock(&lock);
    memset(edb, 0, sizeof *edb);
    if (count > 0) {
        edb->EventCode = edb->RawEvent = events[first];
        edb->Index = index_out++;
        first = (first + 1) % QUEUE;
        count--;
    }
    pthread_mutex_unlock(&lock);
    return edb->EventCode;
}

/* Unit 0 is the coin dispenser holding the float; there is no other. */
int ReadDispenserDetails(int unit, DispenserBlock *dispenser)
{
    if (unit != 0) return 0;
    pthread_mutex_lock(&lock);
    memset(dispenser, 0, sizeof *dispenser);
    dispenser->Value = 1;
    dispenser->Count = dispenser->CoinCount = hopper;
    dispenser->Description = "Coin dispenser";
    pthread_mutex_unlock(&lock);
    return 1;
}

void WriteDispenserDetails(int unit, DispenserBlock dispenser)
{
    if (unit != 0) return;
    pthread_mutex_lock(&lock);
    hopper = dispenser.Count;
    pthread_mutex_unlock(&lock);
}

/* Tests only: money put into the acceptors; 1 when it was taken, 0 when it was refused. */
int StandInInsert(int amount)
{
    pthread_mutex_lock(&lock);
    int taken = enabled && !inhibited;
    if (taken) value_in += amount;
    pthread_mutex_unlock(&lock);
    return taken;
}

/* Tests only: an event of the unit's, handed out by NextEvent in turn. */
void StandInQueueEvent(int code)
{
    pthread_mutex_lock(&lock);
    if (count < QUEUE) events[(first + count++) % QUEUE] = code;
    pthread_mutex_unlock(&lock);
}

/* Tests only: the value of the coins in the hopper, from which PayOut pays. */
void StandInSetFloat(int amount)
{
    pthread_mutex_lock(&lock);
    hopper = amount;
    pthread_mutex_unlock(&lock);
}
