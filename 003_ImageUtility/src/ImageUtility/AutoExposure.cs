using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Linq;

namespace ImageUtility
{
    //A class to calculate global auto exposure for the given image
    public static class AutoExposure
    {
        //Constants
        private const int MaxPixelIntensity = (1 << 16) - 1;
        private const int NumPixelIntensities = 1 << 16;
        private const int MaskInactiveValue = 0xff;
        private const double EqPercent = 0.005;
        private const double AnatomySearchWindowDivisor = 32;
        private const double AdjustmentOffsetPercent = 1.0/3;
        private const double AdjustmentBaseIntensity = MaxPixelIntensity * 3/4.0;
        private const double AdjustmentPercent = 0.25;

        //Apply auto exposure to the image using the given mask in place
        public static unsafe bool Apply(IntPtr image, SixLabors.ImageSharp.Image<L8> mask, int width, int height,
            bool fillInactiveArea = false)
        {
            var mask1d = new byte[width * height];
            mask.CopyPixelDataTo(mask1d);

            var image16 = (ushort*)image;
            return Apply(image16, mask1d, width, height, fillInactiveArea);
        }

        //Apply auto exposure to the image in place
        private static unsafe bool Apply(ushort* image, byte[] mask, int width, int height, bool fillInactiveArea)
        {
            var totalPixels = width * height;

            //Create histogram
            var histogram = new int[NumPixelIntensities];
            var activePixels = PopulateHistogram(image, mask, totalPixels, histogram);
            //Make sure we have something to work with
            if (activePixels == 0)
                return false;

            //Calculate EQ value
            var eqValue = CalculateEqValue(activePixels, histogram);
            //Make sure we don't end up dividing by zero
            if (eqValue == 0)
                return false;

            //Create EQ lookup table
            var eqLookupTable = CreateEqLookupTable(eqValue);

            //Calculate bone boundary & anatomy center
            var boneBoundary = CalculateAnatomyBoundary(eqValue, histogram);
            if (boneBoundary != eqValue)
            {
                var anatomyCenterValue = CalculateAnatomyCenterValue(boneBoundary, histogram);
                var adjustmentPoint = CalculateAdjustmentPoint(anatomyCenterValue, eqValue);
                //Make sure we have a proper adjustment point
                if (adjustmentPoint != Point.Empty)
                {
                    var adjustmentLookupTable = CreateAdjustmentLookupTable(adjustmentPoint);
                    //Apply adjustment over eq table
                    for (int t = 0; t < MaxPixelIntensity; ++t)
                        eqLookupTable[t] = adjustmentLookupTable[eqLookupTable[t]];
                }
            }

            //Map image to equalize contrast
            if (fillInactiveArea)     //Mask all inactive pixels
                for (int p = 0; p < totalPixels; ++p)
                    image[p] = mask[p] == MaskInactiveValue ? (ushort)MaxPixelIntensity : eqLookupTable[image[p]];
            else        //Skip inactive pixels
                for (int p = 0; p < totalPixels; ++p)
                    if (mask[p] != MaskInactiveValue)
                        image[p] = eqLookupTable[image[p]];

            return true;
        }

        //Populates histogram and returns total active pixels used
        private static unsafe int PopulateHistogram(ushort* image, byte[] mask, int totalPixels, int[] histogram)
        {
            var activePixels = 0;
            for (int p = 0; p < totalPixels; ++p)
            {
                if (mask[p] != MaskInactiveValue)       //Only count active pixels
                {
                    ++histogram[image[p]];
                    ++activePixels;
                }
            }
            return activePixels;
        }

        //Calculate the eq value by finding the point at which 99.5% of the histogram count accumulates
        private static int CalculateEqValue(int activePixels, int[] histogram)
        {
            var eqValue = MaxPixelIntensity;
            var threshold = (int)Math.Round(activePixels * EqPercent);
            for (int sum = 0, i = MaxPixelIntensity; i > -1 && sum < threshold; --i)
            {
                sum += histogram[i];
                eqValue = i;
            }
            return eqValue;
        }

        //Creates a lookup table for equalizing the image
        private static ushort[] CreateEqLookupTable(int eqValue)
        {
            var t = new ushort[NumPixelIntensities];
            //Make a line from (0,0) to EQ to (65535, 65535)
            var start = new Point(0, 0);
            var middle = new Point(eqValue, MaxPixelIntensity);
            var end = new Point(MaxPixelIntensity, MaxPixelIntensity);
            PlotLookupLine(t, start, middle);      //Keep it linear for higher than EQ for consistency on noisy images
            PlotLookupLine(t, middle, end);
            t[MaxPixelIntensity] = MaxPixelIntensity;      //EQ == max gives a zero-width line (NaN slope), so pin the end point
            return t;
        }

        //Calculates anatomy (bone) boundary given the eq value
        private static int CalculateAnatomyBoundary(int eqValue, int[] histogram)
        {
            var boneBoundary = eqValue;
            var searchWindowSize = (int)Math.Round(eqValue / AnatomySearchWindowDivisor);
            var maxSum = 0;

            for (int c = eqValue; c >= eqValue / 2; --c)
            {
                var sum = histogram.Skip(c - searchWindowSize).Take(searchWindowSize).Sum();
                if (maxSum < sum)  //As long as we are increasing in intensity along the histogram nothing will happen
                    maxSum = sum;
                else if (sum * 2 < maxSum)  //If sum drops to less than half of max, set boundary and break out
                {
                    boneBoundary = c - searchWindowSize;
                    break;
                }
            }
            return boneBoundary;
        }

        //Calculates anatomy (bone) center using the boundary
        private static int CalculateAnatomyCenterValue(int anatomyBoundary, int[] histogram)
        {
            var anatomyCenterValue = 0;
            var centerCount = histogram.Take(anatomyBoundary).Sum();
            centerCount /= 2;
            for(int sum=0, i=0; i<anatomyBoundary && sum < centerCount; ++i)
            {
                sum += histogram[i];
                anatomyCenterValue = i;
            }
            return anatomyCenterValue;
        }

        //Calculates the point from which we will adjust our slope to increase anatomy visibility
        private static Point CalculateAdjustmentPoint(int anatomyCenterValue, int eqValue)
        {
            var adjustmentPoint = Point.Empty;
            var slope = (double)MaxPixelIntensity / eqValue;
            anatomyCenterValue = (int)Math.Round(anatomyCenterValue * slope);
            //Approximately half of 2^16, from the original code
            if(anatomyCenterValue < 32767)
            {
                var deltaY = anatomyCenterValue + (32767 - anatomyCenterValue) * AdjustmentOffsetPercent;
                var alpha = anatomyCenterValue / deltaY;
                adjustmentPoint.X = (int)Math.Round(AdjustmentBaseIntensity * alpha + anatomyCenterValue * AdjustmentPercent);
                adjustmentPoint.Y = (int)Math.Round(AdjustmentBaseIntensity + deltaY * AdjustmentPercent);
            }
            return adjustmentPoint;
        }

        //Creates a lookup table for the given adjustment
        private static ushort[] CreateAdjustmentLookupTable(Point adjustmentPoint)
        {
            var table = new ushort[NumPixelIntensities];
            //Make a line from (0,0) to adjustPoint2 then a curve to (65535, 65535)
            var start = new Point(0, 0);
            var controlPoint = new Point(adjustmentPoint.X - adjustmentPoint.X/4, adjustmentPoint.Y - adjustmentPoint.Y/4);
            var end = new Point(MaxPixelIntensity, MaxPixelIntensity);
            PlotLookupLine(table, start, controlPoint);
            PlotLookupCurve(table, controlPoint, adjustmentPoint, end);
            //MATLAB code suggests an interpolation but percentile fractions are so small that we never see
            //the effect, so we're not going to bother with it.
            return table;
        }

        //Plots a linear function on the lookup table within the start and end points provided.
        private static void PlotLookupLine(ushort[] lookupTable, Point startPoint, Point endPoint)
        {
            double slope = (double)(endPoint.Y - startPoint.Y) / (endPoint.X - startPoint.X);
            for (int x = startPoint.X; x <= endPoint.X; ++x)
                lookupTable[x] = (ushort)Math.Round(slope * (x - startPoint.X) + startPoint.Y);
        }

        //Plots a quadratic curve on the lookup table within the start and end points defined, with a given control point
        private static void PlotLookupCurve(ushort[] lookupTable, Point startPoint, Point controlPoint, Point endPoint)
        {
            var preSlope = (double)(controlPoint.Y - startPoint.Y) / (controlPoint.X - startPoint.X);
            var postSlope = (double)(endPoint.Y - controlPoint.Y) / (endPoint.X - controlPoint.X);

            //Not handling curves tilted more than 45 degrees in either direction,
            //it's too complicated and we don't need it for our purposes.
            if (Math.Abs(preSlope) <= Math.Abs(postSlope))
            {
                //Simplify Ax^2+Bx+C into a,b,c because the way we're calculating the function
                //gives us a=C, b=A+C and c=0
                var width = endPoint.X - startPoint.X;
                var a = endPoint.Y - startPoint.Y - width * preSlope;
                var b = width * preSlope;
                for (int x = 0; x <= width; ++x)
                {
                    var percentX = x / (double)width;
                    lookupTable[startPoint.X + x] = (ushort)Math.Round(a * Math.Pow(percentX, 2) + b * percentX + startPoint.Y);
                }
            }
            else
            {
                //Make a simple mirror of the other function and then patch up the lines
                var mirror = new ushort[NumPixelIntensities];
                PlotLookupCurve(mirror, new Point(startPoint.Y, startPoint.X), new Point(controlPoint.Y, controlPoint.X),
                    new Point(endPoint.Y, endPoint.X));

                var prevDest = mirror[startPoint.Y];
                var prevSource = startPoint.Y;

                //Fill in the gaps to avoid any holes
                for (int source = startPoint.Y + 1; source <= endPoint.Y; ++source)
                {
                    var dest = mirror[source];
                    if (prevDest < dest)
                        PlotLookupLine(lookupTable, new Point(prevDest, prevSource), new Point(dest, source));
                    else if (prevDest > dest)
                        PlotLookupLine(lookupTable, new Point(dest, source), new Point(prevDest, prevSource));
                    prevDest = dest;
                    prevSource = source;
                }
            }
        }
    }
}
