/* Stand-in for HDNECapture.dll, the native tuner card and capture graph (a device that cannot be
   had here), built into libHDNECapture.so. Tune keeps the channel; StartGraph creates the file,
   writes the tuned physical, major and minor at its head and then appends 188-byte stream packets
   from its own thread until StopGraph. Strings arrive as UTF-16. */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

static int _physical, _major, _minor;
static void *_outputWindow;
static char _dumpCLSID[64];
static FILE *_file;
static pthread_t _thread;
static volatile int _running;

static void ToUtf8(const unsigned short *text, char *out, size_t size)
{
	size_t n = 0;
	for (; *text && n + 5 < size; text++) {
		unsigned int c = *text;
		if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
		if (c < 0x80)
			out[n++] = c;
		else {
			int extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
			out[n++] = (0xFF00 >> (extra + 1)) | (c >> (6 * extra));
			while (extra--)
				out[n++] = 0x80 | ((c >> (6 * extra)) & 0x3F);
		}
	}
	out[n] = 0;
}

static void *Stream(void *unused)
{
	unsigned char packet[188];
	memset(packet, 0xFF, sizeof packet);
	packet[0] = 0x47;
	while (_running) {
		fwrite(packet, 1, sizeof packet, _file);
		fflush(_file);
		usleep(5000); /* about 37 KB a second */
	}
	return unused;
}

int InitPlugin(void) { return 1; }
int DestroyPlugin(void) { return 1; }
int CreateGraph(void) { return 1; }
void SetOutputWindowHandle(void *hwnd) { _outputWindow = hwnd; }
void SetDumpCLSID(const unsigned short *clsid) { ToUtf8(clsid, _dumpCLSID, sizeof _dumpCLSID); }

int Tune(int physicalChannel, int channelMajor, int channelMinor)
{
	_physical = physicalChannel;
	_major = channelMajor;
	_minor = channelMinor;
	return 1;
}

int StopGraph(void)
{
	if (_running) {
		_running = 0;
		pthread_join(_thread, NULL);
		fclose(_file);
	}
	return 1;
}

int DestroyGraph(void) { return StopGraph(); }

int StartGraph(const unsigned short *fileName)
{
	char path[4096];
	ToUtf8(fileName, path, sizeof path);
	StopGraph();
	if (!(_file = fopen(path, "wb")))
		return 0;
	fprintf(_file, "Physical %d Major %d Minor %d\n", _physical, _major, _minor);
	_running = 1;
	pthread_create(&_thread, NULL, Stream, NULL);
	return 1;
}
