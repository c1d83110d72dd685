/* Shared by the device stand-ins (didapi.c, ioxrayusb.c, fusion.c): draws the picture a sensor "sees",
   a row of teeth (bright enamel, darker pulp) over soft tissue, as 8-bit grey levels (255 = most attenuating). */
#ifndef TEETH_H
#define TEETH_H

static unsigned char teeth_pixel(int x, int y, int width, int height)
{
    int count = width > height ? 6 : 2;
    double tooth = (double)width / count;
    double dx = (x - ((int)(x / tooth) + 0.5) * tooth) / (tooth * 0.38);
    double dy = (y - height * 0.5) / (height * 0.36);
    double outer = dx * dx + dy * dy, inner = (dx * dx) / 0.09 + (dy * dy) / 0.45;
    if (inner < 1) return 130;
    if (outer < 1) return 215;
    return (unsigned char)(40 + 30 * y / height);
}

#endif
