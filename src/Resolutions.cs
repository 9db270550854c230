/*
 * Rewrites two game methods through a Harmony transpiler so that their resolution lists come from
 * List and SortBySize instead of Screen.resolutions and the comparison-based sort. The resolutions
 * they see are grouped by width and height, keep the highest refresh rate per group, and are
 * ordered by width, then height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Ultrawide
{
	internal static class Resolutions
	{
		private static readonly MethodInfo Getter = AccessTools.PropertyGetter(typeof(Screen), nameof(Screen.resolutions));
		private static readonly MethodInfo Sort = AccessTools.Method(typeof(List<Resolution>), nameof(List<Resolution>.Sort), new[] { typeof(Comparison<Resolution>) });

		internal static void Patch(Harmony h)
		{
			var transpiler = new HarmonyMethod(typeof(Resolutions), nameof(Swap));
			h.Patch(AccessTools.Method(typeof(ResolutionSetting), nameof(ResolutionSetting.Awake)), transpiler: transpiler);
			h.Patch(AccessTools.Method(typeof(OptionsHolder), nameof(OptionsHolder.SetNonStatic)), transpiler: transpiler);
		}

		private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code)
		{
			foreach (var i in code)
			{
				// Only the operand changes; List is static and parameterless like the property
				// getter, so the original call opcode still fits.
				if (i.Calls(Getter))
					i.operand = AccessTools.Method(typeof(Resolutions), nameof(List));
				else if (i.Calls(Sort))
				{
					// The list and comparison already on the stack become SortBySize's two
					// arguments, and a static target requires Call.
					i.opcode = OpCodes.Call;
					i.operand = AccessTools.Method(typeof(Resolutions), nameof(SortBySize));
				}
				yield return i;
			}
		}

		/// <summary>
		/// The key for 2560x1080 is 256001080, so refresh-rate variants share one group.
		/// </summary>
		private static Resolution[] List()
			=> Screen.resolutions.GroupBy(r => r.width * 100_000 + r.height)
				.Select(g => g.OrderByDescending(r => r.refreshRate).First()).OrderBy(r => r.width).ThenBy(r => r.height)
				.ToArray();

		private static void SortBySize(List<Resolution> list, Comparison<Resolution> ignored)
		{
			// ToList materializes the order before Clear, because OrderBy reads the list lazily.
			var sorted = list.OrderBy(r => r.width).ThenBy(r => r.height).ToList();
			list.Clear();
			list.AddRange(sorted);
		}
	}
}
