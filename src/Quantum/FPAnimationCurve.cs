using System;
using Photon.Deterministic;

namespace Quantum
{
	/// <summary>
	/// Deterministic version if <see cref="UnityEngine.AnimationCurve"/>.
	/// </summary>
	[Serializable]
	public struct FPAnimationCurve
	{
		public FP[] Samples;
		public int PreWrapMode;
		public int PostWrapMode;
		public FP StartTime;
		public FP EndTime;
		
		// Keeping the AnimationCurve fields for some time before removing them
		public int Resolution;
		public int OriginalPreWrapMode;
		public int OriginalPostWrapMode;
		public Keyframe[] Keys;
		
		/// <summary>
		/// Evaluates an <see cref="FPAnimationCurve"/> at a specified <see cref="FP"/> time value.
		/// </summary>
		/// <param name="time">The evaluation point, typically between 0 and 1.</param>
		/// <returns>The evaluated value at the time.</returns>
		public readonly FP Evaluate(FP time)
		{
			// An empty or null curve evaluates to 0, and a curve with a single sample is constant.
			if (Samples == null || Samples.Length == 0) 
				return FP._0;
			
			// If there is only one sample, return the directly
			if (Samples.Length == 1)
				return Samples[0];
			
			// Clamp the time to a valid value
			time = FPMath.ClampUseable(time);
			
			// Convert FP to [0..1] range required by lookup table
			time = (time - StartTime) / (EndTime - StartTime);
			
			// Edges cases
			if (time < FP._0)
			{
				// Negative time
				switch (PreWrapMode)
				{
					case (int)WrapMode.Clamp:
						time = FP._0;
						break;
					case (int)WrapMode.Loop:
						// In 16.16 fixed point, masking with 0xFFFF keeps only the fractional
						// part. For example, -1.25 becomes 0.75.
						time.RawValue = time.RawValue & 0xFFFF;
						break;
					case (int)WrapMode.PingPong:
						time.RawValue = (time.RawValue < 0 ? -time.RawValue : time.RawValue) & 0xFFFF;
						// Ping-pong mirrors the fraction, so 0.25 becomes 0.75. An exact whole
						// number stays at 0.
						time.RawValue = time.RawValue == 0 ? time.RawValue : 65536 - time.RawValue;
						break;
					default:
						break;
				}
			}
			else if (time > FP._1)
			{
				// Time is greater then 1
				switch (PostWrapMode)
				{
					case (int)WrapMode.Clamp:
						time = FP._1;
						break;
					case (int)WrapMode.Loop:
						time.RawValue = time.RawValue & 0xFFFF;
						// An exact whole number past the end maps to 1 rather than 0, so time 2.0
						// returns the last sample.
						time.RawValue = time.RawValue == 0 ? 65536 : time.RawValue;
						break;
					case (int)WrapMode.PingPong:
						time.RawValue = time.RawValue & 0xFFFF;
						// Ping-pong mirrors the fraction, so 1.25 becomes 0.75 and 2.0 becomes 1.
						time.RawValue = 65536 - time.RawValue;
						break;
					default:
						break;
				}
			}
			
			// Lookup table
			var lastIndex = Samples.Length - 1;
			// The lower sample index is the truncated value of lastIndex * time, clamped into
			// range.
			var indexA = FPMath.Clamp((int)FP.MulTruncate(lastIndex, time), 0, lastIndex);
			
			// Since a fixed-point number can't always be represented by a real number, we need to round the value to the nearest integer
			// Equivalent to (int)System.Math.Ceiling(lastIndex * time)
			var indexSample = lastIndex * time.RawValue;
			var frac = indexSample & 0xFFFF;
			var ceiling = indexSample >> 16;
			// Any nonzero fraction rounds up. For example, with 4 samples and time 0.5, 3 * 0.5 =
			// 1.5, so indexA is 1 and indexB is 2.
			if (frac >= 1) ceiling += 1;
			var indexB = FPMath.Clamp((int)ceiling, 0, lastIndex);
			
			// Interpolate between the 2 samples based on time
			var timeStep = FP._1 / lastIndex;
			var interpolationTime = time / timeStep;
			// The fractional part of time / step is the blend weight between the two samples. In
			// the example above, 0.5 / (1/3) = 1.5, which gives a weight of 0.5.
			var lerpT = FP.FromRaw(interpolationTime.RawValue & 0xFFFF);
			var sampleA = Samples[indexA];
			var sampleB = Samples[indexB];
			
			// This is a fixed-point lerp; adding 32768 before the shift rounds the product to the
			// nearest raw unit.
			return FP.FromRaw(sampleA.RawValue + ((((sampleB.RawValue - sampleA.RawValue) * FPMath.Clamp01(lerpT).RawValue) + 32768) >> 16));
		}
		
		[Serializable]
		public struct Keyframe
		{
			public FP Time;
			public FP Value;
			public FP InTangent;
			public FP OutTangent;
			public int TangentMode;
			public byte TangentModeLeft;
			public byte TangentModeRight;
			public byte WeightedMode;
		}
		
		public enum WrapMode {
			Clamp = 0,
			Loop = 1,
			PingPong = 2
		}
	}
}
