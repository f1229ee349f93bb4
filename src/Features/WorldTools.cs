/*
 * Scales Unity's global gravity, time scale and fixed step by the settings each Update and puts
 * the saved values back when a setting returns to 1 or Restore is called. The last written value
 * is kept, so a value the game set in between becomes the new base, and a restore happens only
 * while the current value still matches what was written.
 */
using System;
using RalvoRo.Core;
using UnityEngine;

namespace RalvoRo.Features
{
	// Native world scalars only; restoration is bounded and preserves world changes.
	internal sealed class WorldTools
	{
		private readonly HubSettings settings;
		private Vector3 gravity, lastGravity;
		private float time, lastTime, fixedTime, lastFixedTime;
		private bool gravityApplied, timeApplied;

		public WorldTools(HubSettings settings)
		{
			this.settings = settings;
		}

		internal void Update()
		{
			if (settings.Gravity.Value == 1f) RestoreGravity();
			else
			{
				var current = Physics.gravity;
				// A current value that differs from the last one written means the game set
				// gravity itself, so it becomes the new base; for example, 9.81 downward at 0.5
				// writes 4.905.
				if (!gravityApplied || current != lastGravity) gravity = current;
				lastGravity = gravity * settings.Gravity.Value;
				if (current != lastGravity) Physics.gravity = lastGravity;
				gravityApplied = true;
			}

			// The time scale is left alone while it is at or below 0.001, so a paused game is
			// never rescaled.
			if (settings.TimeScale.Value == 1f) RestoreTime();
			else if (Time.timeScale > 0.001f)
			{
				var current = Time.timeScale;
				if (!timeApplied || !Mathf.Approximately(current, lastTime)) time = current;
				// The fixed step scales with the time scale: a scale of 1 and a step of 0.02 at a
				// setting of 0.5 become 0.5 and 0.01.
				if (!timeApplied || !Mathf.Approximately(Time.fixedDeltaTime, lastFixedTime)) fixedTime = Time.fixedDeltaTime;
				lastTime = time * settings.TimeScale.Value;
				lastFixedTime = fixedTime * settings.TimeScale.Value; // keep reduced per-second physics work.
				if (!Mathf.Approximately(current, lastTime)) Time.timeScale = lastTime;
				if (!Mathf.Approximately(Time.fixedDeltaTime, lastFixedTime)) Time.fixedDeltaTime = lastFixedTime;
				timeApplied = true;
			}
		}

		private void RestoreGravity()
		{
			if (gravityApplied && Physics.gravity == lastGravity) Physics.gravity = gravity;
			gravityApplied = false;
		}

		private void RestoreTime()
		{
			// Each value goes back only if it still roughly matches what was written, which keeps
			// any change the game made.
			if (timeApplied && Mathf.Approximately(Time.timeScale, lastTime)) Time.timeScale = time;
			if (timeApplied && Mathf.Approximately(Time.fixedDeltaTime, lastFixedTime)) Time.fixedDeltaTime = fixedTime;
			timeApplied = false;
		}

		internal void Restore()
		{
			RestoreGravity();
			RestoreTime();
		}
	}
}
