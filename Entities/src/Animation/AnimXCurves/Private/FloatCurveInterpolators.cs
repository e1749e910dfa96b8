using System.Runtime.CompilerServices;
using System;
using EntityMathematics;

namespace Entities.Animation.AnimXCurves.Private
{
    /// <summary>
    /// Simple, concise, overridable port of the original interpolator method bank.
    /// This class actually uses doubles (instead of singles), since it is up to the user to define
    /// if he wants to use single or double precision. Also, the original code uses singles, so there
    /// is no point in having double precision unless you want it.
    /// </summary>

	public static class FloatCurveInterpolators
    {
	    private const double TwoOverPi = 0.6366197723675814;
	    private const double HalfPi = 1.5707963267948966;
	    private const double OneMinusTwoOverPi = 0.3633802276324186;

        /// <summary>
        /// 
        /// Interpolate to compute floating-point intermediate value.
        /// 
        /// For efficiency of free point animation con trol and to invoke the
        /// continuity in intermediate values, this previous work is further developed.
        /// The relation between the parameter of free contr oL point time axis value) and
		/// the frame number is non- unique. The O frame is transformated to the parameter to
		/// be the middle of the interval. Because of acceler ated motion we need
		/// floating point arithmetics.
		/// 
		/// This method interpolates in time using the sine function.
        /// 
        /// Notes:
        /// 
        /// startY - exactly y for start x ->  ADDED
        /// endY - exactly y for end x ->  ADDED
        /// 
        /// time - time when interpolated w ->  ADDED
        /// 
        /// startX            time at the start
        /// x1            time at the point of proximity to the Left
        /// x2            time at the point of proximity to the Right
        /// y1              value at the point of proximity to the Left
        /// y2              value at the point of proximity to the Right   
        /// endX            time at the end
        /// startX<=x1<=x2  <=endX
        /// </summary>
        public static double Sine(
            double startX, double startY,
            double x1, double y1,
            double x2, double y2,
            double endX, double endY, double time)
		{
			double t, t1, t2, f1, f2, f3, d, l1, l2;
			
			t = time;
			t1 = startX;
    		f1 = startY;

			// An exact match on either end returns the key value directly.
			if (t == t1)
			    return f1;
			t2 = endX;
            f2 = endY;

			if (t == t2)
                return f2;
			d = t2 - t1;
			l1 = x1 - startX;
			// l2 is x2 - endX, clamped to [0, d - l1], so the two eases never overlap.
			l2 = x2 - endX;
			if (l1 < 0) l1 = 0; else if (l1 > d) l1 = d;
			if (l2 < 0) l2 = 0; else if (l2 > d - l1) l2 = d - l1;

            t1 = startX + l1;
            t2 = endX - l2;
			// A cosine ease of length l covers l·2/π of the linear distance, so dividing by d -
			// (l1 + l2)·(1 - 2/π) makes the whole rise equal f2 - f1. For example, d = 1, l1 =
			// 0.5, l2 = 0 gives f3 = (f2 - f1)/0.818. The ease slope reaches exactly f3 where it
			// joins the line.
			f3 = (f2 - f1) / (d - (l1 + l2) * OneMinusTwoOverPi);

			if (t < t1)
				return f1 + f3 * l1 * TwoOverPi * (1 - Math.Cos((t - startX) * HalfPi / l1));
			else if (t > t2)
				return f2 - f3 * l2 * TwoOverPi * (1 - Math.Cos((endX - t) * HalfPi / l2));
			else
				return f1 + f3 * (l1 * TwoOverPi + t - t1);
		}
		
		/// <summary>
        /// 
        /// Interpolate to compute floating-point intermediate value.
        /// 
        /// For efficiency of free point animation con trol and to invoke the
        /// continuity in intermediate values, this previous work is further developed.
        /// The relation between the parameter of free contr oL point time axis value) and
		/// the frame number is non- unique. The O frame is transformated to the parameter to
		/// be the middle of the interval. Because of acceler ated motion we need
		/// floating point arithmetics.
		/// 
		/// This method interpolates in time using parabolic shape, but
		/// on the edges of circular arcs.
        /// 
        /// Notes:
        /// 
        /// startY - exactly y for start x ->  ADDED
        /// endY - exactly y for end x ->  ADDED
        /// 
        /// time - time when interpolated w ->  ADDED
        /// 
        /// startX            time at the start
        /// x1            time at the point of proximity to the Left
        /// x2            time at the point of proximity to the Right
        /// y1              value at the point of proximity to the Left
        /// y2              value at the point of proximity to the Right   
        /// endX            time at the end
        /// startX<=x1<=x2  <=endX
        /// </summary>
        public static double Parabolic(
	        double startX, double startY,
	        double x1, double y1,
	        double x2, double y2,
	        double endX, double endY, double time)
		{
			double t, t1, t2, t3, f1, f2, f3, d;

			t = time;
			t1 = startX;
			f1 = startY;

			if (t == t1)
			    return f1;
			t2 = endX;
			f2 = endY;

			if (t == t2)
                return f2;
			d = t2 - t1;
			t3 = x1 - startX;
			// t now holds the right ease length, not the time. From here on the sample time is
			// read from time.
			t = x2 - endX;

			if (t3 < 0) t3 = 0; else if (t3 > d) t3 = d;
			if (t < 0) t = 0; else if (t > d - t3) t = d - t3;

			t1 = startX + t3;
			t2 = endX - t;
			// A parabolic ease of length L covers L/2 of the linear distance, so this slope makes
			// the total rise equal endY - startY. The ease slope f3·(time - startX)/t3 reaches f3
			// exactly at t1.
			f3 = (endY - startY) / (d - (t3 + t) / 2.0);

			if (time < t1)
				return startY + f3 * (time - startX) * (time - startX) / (2 * t3);
			else if (time < t2)
				return startY + f3 * (t3 * 0.5 + time - t1);
			else
				return endY - f3 * (endX - time) * (endX - time) / (2.0 * t);
		}
		
		/// <summary>
        /// 
        /// Interpolate to compute floating-point intermediate value.
        /// 
        /// For efficiency of free point animation con trol and to invoke the
        /// continuity in intermediate values, this previous work is further developed.
        /// The relation between the parameter of free contr oL point time axis value) and
		/// the frame number is non- unique. The O frame is transformated to the parameter to
		/// be the middle of the interval. Because of acceler ated motion we need
		/// floating point arithmetics.
		/// 
		/// This method interpolates in value using exponential function.
        /// 
        /// Notes:
        /// 
        /// startY - exactly y for start x ->  ADDED
        /// endY - exactly y for end x ->  ADDED
        /// 
        /// time - time when interpolated w ->  ADDED
        /// 
        /// startX            time at the start
        /// x1            time at the point of proximity to the Left
        /// x2            time at the point of proximity to the Right
        /// y1              value at the point of proximity to the Left
        /// y2              value at the point of proximity to the Right   
        /// endX            time at the end
        /// startX<=x1<=x2  <=endX
        /// </summary>
        public static double Log(
	        double startX, double startY,
	        double x1, double y1,
	        double x2, double y2,
	        double endX, double endY, double time)
		{
			double t, t1, t2, f1, f2, f3, d, l1, l2;
			double l, lv1, lv2, lv;
			
			t = time;
			t1 = startX;

			if (t == t1)
			    return startY;
			t2 = endX;

			if (t == t2)
                return endY;
			d = t2 - t1;

			l1 = x1 - startX;
			lv1 = y1 - startY;
			l2 = x2 - endX;
			lv2 = y2 - endY;

			if (l1 < 0) l1 = 0; else if (l1 > d) l1 = d;
			if (l2 < 0) l2 = 0; else if (l2 > d - l1) l2 = d - l1;
			// Non-positive handle offsets become 1, so lv is always a positive ratio of the two
			// handle value offsets.
			if (lv2 <= 0) 
			{ 
				lv2 = 1;
			}
			if (lv1 <= 0) 
			{ 
				lv1 = 1;
			}
			
			lv = lv2 / lv1;
			f1 = startY;
			f2 = endY;
			t1 = startX + l1;
			t2 = endX - l2;
			// l is eased progress from 0 to 1. At endX the three pieces sum to l1·2/π + (d - l1 -
			// l2) + l2·2/π, which f3 scales to 1.
			f3 = 1 / (d - (l1 + l2) * OneMinusTwoOverPi);
			if (t < t1)
			{
				l = f3 * l1 * TwoOverPi * (1 - Math.Cos((t - startX) * HalfPi / l1));
			}
			else if (t > t2)
			{
				l = f3 * (l1 * TwoOverPi + (t2 - t1) + l2 * TwoOverPi * Math.Sin((t - t2) * HalfPi / l2));
			}
			else
				l = f3 * (l1 * TwoOverPi + t - t1);
			// (lv^l - 1)/(lv - 1) keeps 0 and 1 fixed and bends the values between them; lv = 4, l
			// = 0.5 gives 1/3. It tends to l as lv nears 1, which is why that case is skipped.
			if (!AnimXMath.Equivalent(lv, 1.0, 1e-10)) l = (Math.Exp(Math.Log(lv) * l) - 1.0) / (lv - 1.0);
			return f1 + (f2 - f1) * l;
		}
		
		/// <summary>
        /// 
        /// Interpolate to compute floating-point intermediate value.
        /// 
        /// For efficiency of free point animation con trol and to invoke the
        /// continuity in intermediate values, this previous work is further developed.
        /// The relation between the parameter of free contr oL point time axis value) and
		/// the frame number is non- unique. The O frame is transformated to the parameter to
		/// be the middle of the interval. Because of acceler ated motion we need
		/// floating point arithmetics.
		/// 
		/// This method interpolates in time using Bezier curves.
        /// 
        /// Notes:
        /// 
        /// startY - exactly y for start x ->  ADDED
        /// endY - exactly y for end x ->  ADDED
        /// 
        /// time - time when interpolated w ->  ADDED
        /// 
        /// startX            time at the start
        /// x1            time at the point of proximity to the Left
        /// x2            time at the point of proximity to the Right
        /// y1              value at the point of proximity to the Left
        /// y2              value at the point of proximity to the Right   
        /// endX            time at the end
        /// startX<=x1<=x2  <=endX
        /// </summary>
        public static double Bezier(
	        double startX, double startY,
	        double x1, double y1,
	        double x2, double y2,
	        double endX, double endY, double time)
        {
            return Tbezier.Evaluate(startX, startY, x1, y1, x2, y2, endX, endY, time);
        }

		/// <summary>
        /// 
        /// Interpolate to compute floating-point intermediate value.
        /// 
        /// For efficiency of free point animation con trol and to invoke the
        /// continuity in intermediate values, this previous work is further developed.
        /// The relation between the parameter of free contr oL point time axis value) and
		/// the frame number is non- unique. The O frame is transformated to the parameter to
		/// be the middle of the interval. Because of acceler ated motion we need
		/// floating point arithmetics.
		/// 
		/// This method interpolates with assumption that values
		/// derivatives at start and end are equal to (y1-start)/(x1-start) and (end-y2)/(end-x2).
		/// Interpolation is then carried out using polynomial interpolation.
        /// 
        /// Notes:
        /// 
        /// startY - exactly y for start x ->  ADDED
        /// endY - exactly y for end x ->  ADDED
        /// 
        /// time - time when interpolated w ->  ADDED
        /// 
        /// startX            time at the start
        /// x1            time at the point of proximity to the Left
        /// x2            time at the point of proximity to the Right
        /// y1              value at the point of proximity to the Left
        /// y2              value at the point of proximity to the Right   
        /// endX            time at the end
        /// startX<=x1<=x2  <=endX
        /// </summary>
        public static double Hermite(
	        double startX, double startY,
	        double x1, double y1,
	        double x2, double y2,
	        double endX, double endY, double time)
		{
			
			Span<double> p = stackalloc double[4];
			double f;
			double x, fl, fr, h, lv, rv, dx, dy, sl, sr;

			x = startX;
			fl = startY;
			lv = x1 - x;
			rv = 0;

			// rv holds the start slope and is 0 when the first handle sits on startX. lv is reused
			// below for the end slope.
			if (!AnimXMath.Equivalent(lv, 0.0))
			    rv = (y1 - fl) / lv;
			x = endX;
			fr = endY;
			dx = x - x2;
			lv = 0;

			if (!AnimXMath.Equivalent(dx, 0.0))
			    lv = (fr - y2) / dx;
			h = (x - startX);
			dy = fr - fl;
			sl = rv * h;
			sr = lv * h;
			// Coefficients here are highest degree first, the reverse of Nurbs. Unit slopes on a
			// segment from (0, 0) to (1, 1) give 0, 0, 1, 0, that is y = f.
			p[0] = (sl + sr - dy - dy) * (1 / (h * h)) / h;
			p[1] = (dy + dy + dy - sl - sl - sr) * (1 / (h * h));
			p[2] = rv;
			p[3] = fl;

			// f is measured from startX, not normalized, and a time outside the segment
			// extrapolates the cubic.
			f = time-startX;
			
			return f * (f * (f * p[0] + p[1]) + p[2]) + p[3];
		}
    }//class
}//namespace
