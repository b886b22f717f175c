/* Stand-in for the C runtime (msvcrt) that Module1 imports: the functions that the
   platform's libc lacks, built as libmsvcrt.so beside Program.exe. The rest of Module1's
   msvcrt imports (memset and the like) are found in libc, which this library links. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/random.h>

static uintptr_t secret;

__attribute__((constructor)) static void make_secret(void)
{
	while (getrandom(&secret, sizeof secret, 0) != sizeof secret || secret == 0)
		;
}

void *new(unsigned size) { return malloc(size); }

void delete(void *pointer) { free(pointer); }

/* Copies the UTF-16 string source, terminator included, into at most size units of
   destination. When it does not fit, destination is left empty and ERANGE returned. */
int wcscpy_s(uint16_t *destination, unsigned size, const uint16_t *source)
{
	unsigned n;
	if (destination == NULL || size == 0)
		return EINVAL;
	if (source == NULL)
	{
		destination[0] = 0;
		return EINVAL;
	}
	for (n = 0; n < size; n++)
		if ((destination[n] = source[n]) == 0)
			return 0;
	destination[0] = 0;
	return ERANGE;
}

void *_encode_pointer(void *pointer) { return (void *)((uintptr_t)pointer ^ secret); }

void *_decode_pointer(void *pointer) { return (void *)((uintptr_t)pointer ^ secret); }

void _cexit(void) { fflush(NULL); }
