/* Stand-in for the system's worker EscalaProcessSystem.exe: it only waits until it is killed, so that
   the service finds it by name and command line as it finds a real worker. */
#include <unistd.h>

int main(void)
{
  for (;;)
    pause();
}
