/*
 * Map-area geometry and initial entity spawning. Area tests treat a MapArea's points as a simple
 * polygon checked with PolygonUtils, using a bounding box first for cheap rejection or for
 * sampling. SpawnPhase walks every zone's initial entity entries and creates those matching a
 * phase. It places and tags them, seeds their script context, and records each spawned phase on
 * the WorldRuntime so later calls can skip duplicates.
 */
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Map;
using SelleMex.Data.Scripting;
using SelleMex.Game.Skills;
using UnityEngine;

namespace SelleMex.Game.Helpers
{
	public static class MapHelper
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(MapHelper));
		

		/// <summary>
		/// Rejection sampling: draws uniform points in the polygon's bounding box until one is
		/// inside the polygon and accepted by funIsValidPosition, where null accepts all. After
		/// maxTries failures it returns false with pos at Vec2.Zero.
		/// </summary>
		public static bool TryToGetRandomPositionInArea(MapArea area, Func<Vec2, bool> funIsValidPosition, out SelleMex.Data.Core.Vec2 pos, int maxTries = 100)
		{
			if (area.Points == null || area.Points.Count == 0)
			{
				pos = SelleMex.Data.Core.Vec2.Zero;
				return false;
			}

			var polyPoints = area.Points.ToArray();
			
			// Starting as a zero-size rectangle at the first point lets ExpandTo grow the box to
			// cover every vertex.
			var polyBounds = new SelleMex.Data.Core.Rect2(polyPoints[0], SelleMex.Data.Core.Vec2.Zero);

			foreach (var p in polyPoints)
			{
				polyBounds.ExpandTo(p);
			}
			
			for(int i=0;i < maxTries; i++)
			{
				float nx = UnityEngine.Random.Range(polyBounds.Min.X, polyBounds.Max.X);
				float ny = UnityEngine.Random.Range(polyBounds.Min.Y, polyBounds.Max.Y);
				var npos = new SelleMex.Data.Core.Vec2(nx, ny);

				if (SelleMex.Data.Core.PolygonUtils.IsInsideSimplePolygon(npos, polyPoints))
				{
					if (funIsValidPosition == null || funIsValidPosition(npos))
					{
						pos = npos;
						return true;
					}
				}
			}

			pos = SelleMex.Data.Core.Vec2.Zero;
			return false;
		}

		public static bool IsPositionInArea(SelleMex.Data.Core.Vec2 pos, MapArea area)
		{
			if (area == null || area.Points == null || area.Points.Count < 3)
				return false;

			// The bounds check is a cheap early reject, skipped when the stored bounds have no
			// area.
			if (area.Bounds.Area > 0 && !area.Bounds.Contains(pos))
				return false;
			
			return SelleMex.Data.Core.PolygonUtils.IsInsideSimplePolygon(pos, area.Points.ToArray());
		}
		
		/// <summary>
		/// An empty sequence returns Rect2.Zero.
		/// </summary>
		public static SelleMex.Data.Core.Rect2 CalculatePolygonBounds(IEnumerable<SelleMex.Data.Core.Vec2> ps)
		{
			SelleMex.Data.Core.Rect2 bounds = SelleMex.Data.Core.Rect2.Zero;
			bool first = true;
			foreach (var p in ps)
			{
				if (first)
					bounds = new SelleMex.Data.Core.Rect2(p, SelleMex.Data.Core.Vec2.Zero);
				else
					bounds.ExpandTo(p);
				
				first = false;
			}
			
			return bounds;
		}
		
		
		public static int SpawnPhase(Map map, WorldRuntime world, string phase, bool checkForDuplicate)
		{
			// Only a call with the check enabled skips a recorded phase. Every call with a
			// non-null phase records it, so a later checked call skips it.
			if (checkForDuplicate && world.SpawnedPhases != null && world.SpawnedPhases.Contains(phase))
			{
				if (log.IsWarnEnabled)
				{
					log.WarnFormat("phase {0} is already spawned -> skipped", phase);
				}

				return 0;
			}
			
			if (world.SpawnedPhases == null)
				world.SpawnedPhases = new List<string>();

			if (phase != null)
				world.SpawnedPhases.Add(phase); 
			
			int cnt = 0;

			ASFarseer asp = world.EntityWorld.SystemManager.GetSystem<ASFarseer>();

			if (map.Zones != null)
			{
				foreach (var zone in map.Zones)
				{
					if (zone.InitialEntityPositions != null)
					{
						foreach (var ie in zone.InitialEntityPositions)
						{
							var pos = zone.GetPositionFromRelative(ie.RelativePosition);
							string template = ie.Template;

							// && binds tighter than ||, so an empty or null phase spawns only
							// entries without a phase, and any other phase needs an exact match;
							// phase "boss" skips entries with no phase.
							if (string.IsNullOrEmpty(phase) && string.IsNullOrEmpty(ie.SpawnPhase) || ie.SpawnPhase == phase)
							{
								cnt++;
								var ent = world.EntityFactory.CreateFromTemplate(world.EntityWorld, template);

								PositionHelper.TeleportToPosition(ent, pos, world.TicksSinceLastRestart, asp, true, false, true);

								// Group and tag from the entry only replace the entity's values
								// when non-empty.
								if (!string.IsNullOrEmpty(ie.Group))
								{
									ent.Group = ie.Group;
								}

								if (!string.IsNullOrEmpty(ie.Tag))
								{
									ent.Tag = ie.Tag;
								}

								if (ie.Labels != null && ie.Labels.Count > 0)
								{
									foreach (var lbl in ie.Labels)
									{
										world.EntityWorld.LabelManager.Add(lbl.Trim(), ent);
									}
								}

								if (log.IsDebugEnabled)
									log.DebugFormat("create initial entity {0} at {1}", template, pos);

								if (ie.ScriptContextValues != null && ie.ScriptContextValues.Count > 0)
								{
									var sc = ent.GetComponent<ACScript>();

									if (sc != null)
									{
										foreach (var vl in ie.ScriptContextValues)
										{
											if (log.IsDebugEnabled)
												log.DebugFormat("set script context value {0} {1} = {2} on {3}", vl.Type, vl.Key, vl.Value, ent);

											// Values arrive as strings. FLOAT parses with the
											// invariant culture so "1.5" reads the same in any
											// locale, and a malformed number throws out of
											// SpawnPhase.
											switch (vl.Type)
											{
												case InitialEntity.ValueType.STRING:
													sc.Context.Set(vl.Key, Value.String(vl.Value));
													break;
												case InitialEntity.ValueType.BOOL:
													sc.Context.Set(vl.Key, Value.Boolean((bool) StringUtil.ParseString(typeof(bool), vl.Value, true)));
													break;
												case InitialEntity.ValueType.FLOAT:
													sc.Context.Set(vl.Key, Value.Float(float.Parse(vl.Value, CultureInfo.InvariantCulture)));
													break;
												case InitialEntity.ValueType.TABLE:
													sc.Context.Set(vl.Key, ScriptEngineContext.ParseTableFromLuaString(vl.Value));
													break;
												default:
													if (log.IsErrorEnabled)
														log.ErrorFormat("missing parser for type {0}", vl.Type);
													break;
											}
										}
									}
									else
									{
										if (log.IsErrorEnabled)
											log.ErrorFormat("template {0} does not have a ACScript component", template);
									}
								}
							}
						}
					}
				}
			}
			
			// The count covers every created entity, including ones whose template lacked
			// ACScript.
			return cnt;
		}
	}
}
