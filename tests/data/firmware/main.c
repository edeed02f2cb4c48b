#include "led.h"

int main(void)
{
    LedInit();
    while (1)
    {
        LedToggle();
    }
    return 0;
}
