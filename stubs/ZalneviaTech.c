/*
 * Stand-in for the ZalneviaTech driver and its data-recording device. Both are hardware and are not
 * rebuilt here: this plain simulation only lets BravaTo's Device run on this machine, and the real
 * driver replaces it on a real machine. It holds the 19 functions that Device.cs imports. While data
 * is transferring a block arrives every 100 ms and adds a record while recording. Flags read 0 as
 * true, 1 as false, as Device expects.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define IDS 8
#define INDEXES 4
#define MAX_RECORDS 100000u
#define BLOCK_MS 100

typedef struct
{
    int mConnected, mTransferring, mRecording, mModified, mWaiters, mAlive;
    uint64_t mRecords, mCursor;
    double mValues[IDS][INDEXES], mSaved[IDS][INDEXES];
    struct timespec mNextBlock;
} Zalnevia;

static pthread_mutex_t sLock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t sChanged = PTHREAD_COND_INITIALIZER;

static struct timespec Later(uint32_t aMilliseconds)
{
    struct timespec lTime;

    clock_gettime(CLOCK_REALTIME, &lTime);
    lTime.tv_sec += aMilliseconds / 1000;
    lTime.tv_nsec += (long)(aMilliseconds % 1000) * 1000000L;
    if (lTime.tv_nsec >= 1000000000L)
    {
        lTime.tv_sec++;
        lTime.tv_nsec -= 1000000000L;
    }
    return lTime;
}

static int Before(struct timespec aFirst, struct timespec aSecond)
{
    return aFirst.tv_sec < aSecond.tv_sec || (aFirst.tv_sec == aSecond.tv_sec && aFirst.tv_nsec < aSecond.tv_nsec);
}

/* Reads a flag under the lock as the driver reports it: 0 when it holds, 1 when not. */
static int Flag(const int *aFlag)
{
    int lValue;

    pthread_mutex_lock(&sLock);
    lValue = *aFlag ? 0 : 1;
    pthread_mutex_unlock(&sLock);
    return lValue;
}

static uint64_t Count(const uint64_t *aCount)
{
    uint64_t lValue;

    pthread_mutex_lock(&sLock);
    lValue = *aCount;
    pthread_mutex_unlock(&sLock);
    return lValue;
}

void *ZalneviaCreate(void)
{
    Zalnevia *lDevice = calloc(1, sizeof(Zalnevia));

    lDevice->mConnected = lDevice->mTransferring = lDevice->mRecording = lDevice->mAlive = 1;
    lDevice->mNextBlock = Later(BLOCK_MS);
    return lDevice;
}

void ZalneviaDestroy(void *aHandle)
{
    Zalnevia *lDevice = aHandle;
    int lInUse;

    pthread_mutex_lock(&sLock);
    lInUse = lDevice->mWaiters > 0;
    pthread_mutex_unlock(&sLock);
    /* A handle that a WaitForData call still uses, or that was destroyed before, must not be
       freed: stop here rather than let that call read freed memory or corrupt the heap. */
    if (lInUse || !lDevice->mAlive)
        abort();
    lDevice->mAlive = 0;
    free(lDevice);
}

int ZalneviaGetConnected(void *aHandle)
{
    return Flag(&((Zalnevia *)aHandle)->mConnected);
}

int ZalneviaGetConfigurationModified(void *aHandle)
{
    return Flag(&((Zalnevia *)aHandle)->mModified);
}

int ZalneviaGetRecording(void *aHandle)
{
    return Flag(&((Zalnevia *)aHandle)->mRecording);
}

uint64_t ZalneviaGetRecordSize(void *aHandle)
{
    return Count(&((Zalnevia *)aHandle)->mRecords);
}

uint64_t ZalneviaGetCurrentRecordIndex(void *aHandle)
{
    return Count(&((Zalnevia *)aHandle)->mCursor);
}

uint32_t ZalneviaGetMaxRecordFileSize(void)
{
    return MAX_RECORDS;
}

int ZalneviaWaitForData(void *aHandle, uint32_t aTimeout)
{
    Zalnevia *lDevice = aHandle;
    struct timespec lLimit = Later(aTimeout);
    int lResult = 1;

    pthread_mutex_lock(&sLock);
    lDevice->mWaiters++;
    while (lDevice->mTransferring)
    {
        struct timespec lNow = Later(0);

        if (!Before(lNow, lDevice->mNextBlock))
        {
            lDevice->mNextBlock = Later(BLOCK_MS);
            if (lDevice->mRecording && ++lDevice->mRecords >= MAX_RECORDS)
                lDevice->mRecording = 0;
            lResult = 0;
            break;
        }
        if (!Before(lNow, lLimit))
            break;
        pthread_cond_timedwait(&sChanged, &sLock, Before(lDevice->mNextBlock, lLimit) ? &lDevice->mNextBlock : &lLimit);
    }
    lDevice->mWaiters--;
    pthread_mutex_unlock(&sLock);
    return lResult;
}

static int SetValue(Zalnevia *aDevice, uint32_t aId, uint32_t aIndex, double aValue)
{
    int lResult = 0;

    pthread_mutex_lock(&sLock);
    if (!aDevice->mConnected)
        lResult = -3;
    else if (aId >= IDS || aIndex >= INDEXES)
        lResult = -2;
    else if (aDevice->mRecording)
        lResult = -10;
    else
    {
        aDevice->mValues[aId][aIndex] = aValue;
        aDevice->mModified = 1;
    }
    pthread_mutex_unlock(&sLock);
    return lResult;
}

int ZalneviaSetBoolProperty(void *aHandle, uint32_t aId, uint32_t aIndex, uint8_t aValue)
{
    return SetValue(aHandle, aId, aIndex, aValue ? 1 : 0);
}

int ZalneviaSetProperty(void *aHandle, uint32_t aId, uint32_t aIndex, double aValue)
{
    return SetValue(aHandle, aId, aIndex, aValue);
}

/* Copies the property table one way or the other, as WriteConfiguration and RestoreConfiguration do. */
static int CopyConfiguration(Zalnevia *aDevice, int aWrite)
{
    int lResult = -3;

    pthread_mutex_lock(&sLock);
    if (aDevice->mConnected)
    {
        if (aWrite)
            memcpy(aDevice->mSaved, aDevice->mValues, sizeof(aDevice->mSaved));
        else
            memcpy(aDevice->mValues, aDevice->mSaved, sizeof(aDevice->mValues));
        aDevice->mModified = 0;
        lResult = 0;
    }
    pthread_mutex_unlock(&sLock);
    return lResult;
}

int ZalneviaWriteConfiguration(void *aHandle)
{
    return CopyConfiguration(aHandle, 1);
}

int ZalneviaRestoreConfiguration(void *aHandle)
{
    return CopyConfiguration(aHandle, 0);
}

/* Clears one flag, -3 when it was not set. */
static int Stop(int *aFlag)
{
    int lResult = -3;

    pthread_mutex_lock(&sLock);
    if (*aFlag)
    {
        *aFlag = 0;
        pthread_cond_broadcast(&sChanged);
        lResult = 0;
    }
    pthread_mutex_unlock(&sLock);
    return lResult;
}

int ZalneviaStopDataTransfer(void *aHandle)
{
    return Stop(&((Zalnevia *)aHandle)->mTransferring);
}

int ZalneviaStopRecording(void *aHandle)
{
    return Stop(&((Zalnevia *)aHandle)->mRecording);
}

void ZalneviaDisconnect(void *aHandle)
{
    Zalnevia *lDevice = aHandle;

    pthread_mutex_lock(&sLock);
    lDevice->mConnected = lDevice->mTransferring = lDevice->mRecording = 0;
    pthread_cond_broadcast(&sChanged);
    pthread_mutex_unlock(&sLock);
}

/* Moves the cursor to aIndex, counted from the cursor when aFromCursor is set (so that
   UINT64_MAX is one step back), or returns aError when there is no record there. */
static int Move(Zalnevia *aDevice, int aFromCursor, uint64_t aIndex, int aError)
{
    int lResult = aError;

    pthread_mutex_lock(&sLock);
    if (aFromCursor)
        aIndex += aDevice->mCursor;
    if (aIndex < aDevice->mRecords)
    {
        aDevice->mCursor = aIndex;
        lResult = 0;
    }
    pthread_mutex_unlock(&sLock);
    return lResult;
}

int ZalneviaStepForward(void *aHandle)
{
    return Move(aHandle, 1, 1, -6);
}

int ZalneviaStepBackward(void *aHandle)
{
    return Move(aHandle, 1, UINT64_MAX, -6);
}

int ZalneviaMoveRecordTo(void *aHandle, uint32_t aIndex)
{
    return Move(aHandle, 0, aIndex, -2);
}
