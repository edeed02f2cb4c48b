#include "led.h"

static int ledState = 0;

void LedInit(void)
{
    ledState = 0;
}

void LedToggle(void)
{
    ledState = !ledState;
}
