using System;

namespace UnityShim
{
	
/// <summary>
/// A collection of common math functions
/// </summary>
public static class Mathf
{
    /// <summary>
    /// Pie is commong and useful
    /// </summary>
    public const float PI = 3.1415927f;
    /// <summary>
    /// Absolute tolerance, not relative: 1000.0005 and 1000.0 count as equal.
    /// </summary>
    public const float epsilon = 0.001f;
    
	/// <summary>
	/// Restricts a value to be within a specified range and return a fractional result between 0 and 1
	/// </summary>
	/// <param name='input'>
	/// Input.
	/// </param>
	public static float Clamp01(float input)
	{
		// A NaN input comes back as NaN, not 0 or 1.
		return Mathf.Min(1.0f,Mathf.Max(0.0f, input));
	}
	
	/// <summary>
	/// Restricts a value to be within a specified range 
	/// </summary>
	/// <param name='input'>
	/// Input.
	/// </param>
	/// <param name='minVal'>
	/// Minimum value.
	/// </param>
	/// <param name='maxVal'>
	/// Max value.
	/// </param>
	public static float Clamp(float input, float minVal, float maxVal)
	{
		// When minVal exceeds maxVal the result is always maxVal.
		return Mathf.Min(maxVal, Mathf.Max(minVal, input));
	}
	
	public static float Pow(float number, float power)
	{
		// Computed in double and narrowed, so large results can become infinity.
		return (float)Math.Pow(number, power);
	}

	public static float sqrt(float number)
	{
		return (float)Math.Sqrt (number);
	}
	
	public static float Min(float a, float b)
	{
		// Ties and NaN return b, so Min(x, NaN) is NaN but Min(NaN, x) is x.
		if (a<b)
			return a;
		return b;
	}
	
	public static float Max(float a, float b)
	{
		// Ties favour a; Max(NaN, x) is x but Max(x, NaN) is NaN.
		if (a>=b)
			return a;
		return b;
	}
	
    /// <summary>
    /// Sine wave
    /// </summary>
    /// <param name="rads">in radians</param>
    /// <returns></returns>
	public static float Sin(float rads)
	{
		return (float)Math.Sin(rads);
	}
    
    /// <summary>
    /// Cosine wave
    /// </summary>
    /// <param name="rads">radians</param>
    /// <returns></returns>
	public static float Cos(float rads)
	{
		return (float)Math.Cos(rads);
	}
	
    /// <summary>
    /// Absolute value
    /// </summary>
    /// <param name="val">value to be converted as absolute</param>
    /// <returns>absolute value</returns>
    public static float Abs(float val)
    {
        return Math.Abs(val);
    }
    
    /// <summary>
    /// Linear interpolation
    /// </summary>
    /// <param name="a">lower bound</param>
    /// <param name="b">upper bound</param>
    /// <param name="alpha">proportion offset between bounds</param>
    /// <returns>lerped value</returns>
    /// <remarks>Same as a ( 1 - alpha ) + b ( alpha )</remarks>
    public static float Lerp(float a, float b, float alpha)
    {
        // alpha is not clamped: Lerp(0, 10, 1.5) is 15 and Lerp(0, 10, -1) is -10.
        return ((b - a) * alpha + a); // b * alpha - a * alpha + a
    }

	public static float Atan2(float y, float x)
	{
		return (float)Math.Atan2(y,x);
	}

    /// <summary>
    /// Whether this value is close to another value with the default epsilon
    /// </summary>
    /// <param name="a">value to compare</param>
    /// <param name="b">value to compare</param>
    /// <returns></returns>
    /// <remarks>Not unit safe</remarks>
    public static bool Approximately(float a, float b)
    {
        return (Mathf.Approximately(a,b,epsilon));
    }
    /// <summary>
    /// Whether this value is close to another value with the given epsilon
    /// </summary>
    /// <param name="a">value to compare</param>
    /// <param name="b">value to compare</param>
    /// <param name="epsilon">E value</param>
    /// <returns></returns>
    /// <remarks>Not unit safe</remarks>    
    public static bool Approximately(float a, float b, float epsilon)
    {
        // Strict comparison: a difference exactly equal to epsilon is not approximate.
        if(Abs(a - b) < epsilon)
            return true;
        return false;
    }
    
    /// <summary>
    /// Round a number up to the nearest whole
    /// </summary>
    /// <param name="a">value to be rounded</param>
    /// <returns>rounded value</returns>
    public static float Ceiling(float a)
    {
        // Rounds toward positive infinity: -1.5 gives -1.
        return (float)System.Math.Ceiling(a);
    }
    
    /// <summary>
    /// Round this number to the nearest whole
    /// </summary>
    /// <param name="a"></param>
    /// <returns></returns>
    /// <remarks>Provides banker's rounding</remarks>
    public static float Round(float a)
    {
        // Halves go to the even neighbour: 2.5 gives 2, 3.5 gives 4, -0.5 gives 0.
        return (float)System.Math.Round(a);
    }
}

}
