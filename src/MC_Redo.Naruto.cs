/*
 * Ability coroutines, each taking an MC_AbilityCtx and running frame by frame against Time.time
 * deadlines, with yield return null or WaitForSeconds between steps. Each one reads its size and
 * strength from the context (radius, duration, amount, count) and finds targets through
 * MC_AnimeKit.Target, MC_AnimeKit.Foes or MC_PQ.Nearest. It then spawns effects and acts on units
 * by pushing, pinning, teleporting, freezing or hurting them. Several loops end early once the
 * caster or the target fails MC_PFx.Alive. Chibaku and TruthOrbs keep lists of spawned objects for
 * the life of the coroutine, and TruthOrbs hands each fired orb to its own coroutine on MC_Redo.R.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using GarneNo;

namespace GarneNo
{
	public static partial class MC_Redo
	{
		private static partial class JoJo
		{
			// Chibaku Tensei: a dark orb flies up over the target, raises rocks from the ground and pulls nearby foes into a ball
			// around it for a while, then drops the whole thing in one crushing smash.
			internal static IEnumerator Chibaku(MC_AbilityCtx c)
			{
				Color purple = MC_AnimeKit.Col(c, new Color(0.45f, 0.3f, 0.7f));
				// Looks for a target within 40 units. Without one, the ground point 6 units ahead
				// of the caster is used instead.
				DataHandler anchor = MC_AnimeKit.Target(c, 40f);
				Vector3 ground = MC_PFx.Ground(anchor != null ? anchor.mainRig.position : c.Pos + c.Forward * 6f);
				// Radius is floored at 3 and hold at 0.5. With r = 4 the core sits 5 + 2 = 7 units
				// above the ground.
				float r = Mathf.Max(3f, c.radius);
				float hold = Mathf.Max(0.5f, c.duration);
				Vector3 core = ground + Vector3.up * (5f + r * 0.5f);

				// FLY the black ball from the hand up to the core
				GameObject orb = MC_Vfx.Orb(new Color(0.03f, 0.02f, 0.05f), 0.5f, true);
				Vector3 from = HandPos(c);
				const float fly = 0.5f;
				float t0 = Time.time;
				while (Time.time < t0 + fly && orb != null)
				{
					float b = (Time.time - t0) / fly;
					// b runs from 0 to 1 over 0.5 s, and sin(b·π) adds up to 2 units of height at
					// the midpoint and none at either end, so the orb arcs.
					orb.transform.position = Vector3.Lerp(from, core, b) + Vector3.up * Mathf.Sin(b * Mathf.PI) * 2f;
					yield return null;
				}
				// If the orb was destroyed in flight, the whole ability ends with no effects and
				// no damage.
				if (orb == null) yield break;
				orb.transform.position = core;
				MC_HeroFx.Say(c.data, "CHIBAKU TENSEI", purple, 0.9f, 1.6f);
				MC_FxPlus.Glow(core, purple, 4f, 0.4f, true);
				MC_Redo.Shockwave(ground, purple, r * 1.4f, 0.6f);
				MC_CamShake.Shake(0.15f, hold);

				// rocks and slots are filled together, so slots[i] is always the sphere direction
				// of rocks[i]. Destroyed rocks stay in the list as null so the indices stay
				// aligned.
				var rocks = new List<GameObject>();
				var slots = new List<Vector3>();
				var caught = new List<DataHandler>();
				float end = Time.time + hold;
				// Both timers start at 0, so the first frame spawns a rock and pulls foes at once.
				float nextRock = 0f, nextPull = 0f, shell = 1.2f;
				while (Time.time < end)
				{
					// grow rocks from the ground — each one APPENDS a slot on the sphere
					if (Time.time >= nextRock && rocks.Count < 26)
					{
						nextRock = Time.time + 0.08f;
						Vector3 sp = ground + Flat(UnityEngine.Random.onUnitSphere) * UnityEngine.Random.Range(0.5f, r);
						GameObject rock = MC_Rocks.Make(MC_PFx.Ground(sp), UnityEngine.Random.Range(0.5f, 1.1f), purple);
						// The rock's destroy timer outlasts the hold plus the drop, so rocks are
						// not removed mid-ability.
						UnityEngine.Object.Destroy(rock, hold + 4f);
						rocks.Add(rock);
						slots.Add(UnityEngine.Random.onUnitSphere);
						MC_Rocks.Burst(MC_PFx.Ground(sp), 3, 3f, 0.2f);
					}

					// THE BALL GROWS with what it's swallowing — every frame, every stone flies toward ITS OWN slot.
					shell = Mathf.Min(1.2f + rocks.Count * 0.09f, 3.6f);
					for (int i = 0; i < rocks.Count; i++)
					{
						if (rocks[i] == null) continue;
						Vector3 want = core + slots[i] * shell;
						// Rocks move at 18 units per second toward a slot that drifts outward as
						// the shell grows, so they converge over several frames.
						rocks[i].transform.position = Vector3.MoveTowards(rocks[i].transform.position, want, 18f * Time.deltaTime);
						rocks[i].transform.Rotate(Vector3.up, 60f * Time.deltaTime);
					}

					if (Time.time >= nextPull)
					{
						nextPull = Time.time + 0.1f;
						// The search is centred 2 units above the ground with reach r + 2. Foes
						// are only ever added to caught, so one caught foe stays held for the rest
						// of the hold.
						foreach (DataHandler f in MC_AnimeKit.Foes(c, ground + Vector3.up * 2f, r + 2f))
							if (!caught.Contains(f)) caught.Add(f);
						for (int i = 0; i < caught.Count; i++)
						{
							DataHandler f = caught[i];
							if (!MC_PFx.Alive(f)) continue;
							// Each caught foe gets a spot on a level ring at radius shell + 0.5,
							// spaced 77 degrees apart by its index in caught.
							Vector3 spot = core + Quaternion.AngleAxis(i * 77f, Vector3.up) * Vector3.forward * (shell + 0.5f);
							// Target velocity is three times the offset, capped at 12. The impulse
							// is half the gap from the current velocity, so a foe 2 units off is
							// steered toward 6 units per second.
							Vector3 want = Vector3.ClampMagnitude((spot - f.mainRig.position) * 3f, 12f);
							MC_UnitOps.Impulse(f, (want - f.mainRig.velocity) * 0.5f);
							// A 0.3 s pin renewed every 0.1 s keeps each foe held without gaps.
							Pin(f, "mc_chibaku", 0.3f);
						}
						MC_FxPlus.Streaks(core, purple, 4, -6f, 0.4f, 0.1f, 0);
					}

					yield return null;
				}
				if (orb != null) UnityEngine.Object.Destroy(orb);
				MC_FxPlus.Glow(core, Color.white, 5f, 0.3f, true);

				// drop the whole ball — from the shell positions they're ALREADY at, so no whip animation
				foreach (DataHandler f in caught)
					if (MC_PFx.Alive(f)) MC_UnitOps.Impulse(f, Vector3.down * 18f - f.mainRig.velocity * 0.5f);
				// The drop lasts 0.45 s. Rocks move from their shell slots to a ring on the ground
				// at 1.4 × shell, and easing by b·b makes them fall faster and faster.
				float t1 = Time.time;
				while (Time.time < t1 + 0.45f)
				{
					float b = (Time.time - t1) / 0.45f;
					for (int i = 0; i < rocks.Count; i++)
					{
						if (rocks[i] == null) continue;
						Vector3 goal = ground + Flat(slots[i]) * shell * 1.4f + Vector3.up * 0.3f;
						rocks[i].transform.position = Vector3.Lerp(core + slots[i] * shell, goal, b * b);
					}
					yield return null;
				}
				// Rocks are cleared 1.5 s after they land.
				foreach (GameObject d in rocks)
					if (d != null) UnityEngine.Object.Destroy(d, 1.5f);

				MC_Redo.Impact(ground + Vector3.up * 0.5f, purple, 2f, MC_Redo.ImpactStyle.Ground);
				MC_Redo.Debris(ground, purple, 2f);
				MC_Vfx.Crater(ground, r * 0.6f);
				MC_CamShake.Shake(0.4f, 0.4f);
				// Damage lands once, at the end, and only on caught foes still alive, with no
				// knockback vector.
				foreach (DataHandler f in caught)
					if (MC_PFx.Alive(f)) MC_AnimeKit.Hurt(c, f, c.amount, Vector3.zero, 0);
			}

			internal static IEnumerator Kamui(MC_AbilityCtx c)
			{
				// Search radius is floored at 5. Without a target nothing happens.
				DataHandler f = MC_AnimeKit.Target(c, Mathf.Max(5f, c.radius));
				if (f == null) yield break;
				Color violet = MC_AnimeKit.Col(c, new Color(0.4f, 0.2f, 0.6f));
				MC_Vfx.GlowEyes(c.unit, new Color(0.9f, 0.1f, 0.15f), 1f);
				float charge = MC_AnimeKit.Charge(c, 0.45f);
				float t0 = Time.time;
				float ang = 0f;
				// The pull lasts at least 0.15 s even with no charge. It steps every 0.05 s,
				// turning the swirl 40 degrees per step, and stops if either unit dies.
				while (Time.time < t0 + Mathf.Max(0.15f, charge) && MC_PFx.Alive(f) && MC_PFx.Alive(c.data))
				{
					ang += 40f;
					Vector3 fp = f.mainRig.position;
					Vector3 back = Flat(c.Pos - fp);
					// a shrinking, spinning swirl on the target while it is pinned in place
					MC_FxAnim sw = MC_FxPlus.Piece("MC_KamuiSwirl", MC_FxPlus.Quad, MC_FxPlus.RingTex, violet, fp,
						Quaternion.LookRotation(back) * Quaternion.Euler(0, 0, ang), 0.3f);
					// The swirl shrinks from scale 3 to 0.2 while spinning.
					sw.from = Vector3.one * 3f; sw.to = Vector3.one * 0.2f; sw.spin = 600f;
					// A 0.2 s pin renewed every 0.05 s holds the target for the whole pull.
					Pin(f, "mc_kamui_pull", 0.2f);
					yield return new WaitForSeconds(0.05f);
				}
				// Checked again because either unit may have died during the pull.
				if (!MC_PFx.Alive(f) || !MC_PFx.Alive(c.data)) yield break;
				// throw the target away from the caster, a little off-line, and freeze it where it lands
				Vector3 took = f.mainRig.position;
				Vector3 away = Flat(took - c.Pos);
				// The throw is turned by up to 30 degrees either way off the line from the caster.
				away = Quaternion.AngleAxis(UnityEngine.Random.Range(-30f, 30f), Vector3.up) * away;
				// amount is used here as the throw distance, floored at 3.
				Vector3 land = MC_PFx.Ground(took + away * Mathf.Max(3f, c.amount));
				MC_FxRework.Vortex(took, violet, 1.6f, 0.4f, true);
				MC_FxPlus.Glow(took, new Color(0.05f, 0.02f, 0.08f, 0.9f), 2f, 0.3f, false);
				// The argument is the displacement from the current position to one unit above the
				// landing point.
				MC_UnitOps.Teleport(f, land + Vector3.up * 1f - took);
				MC_FxRework.Vortex(land + Vector3.up, violet, 1.6f, 0.5f, false);
				MC_Redo.Shockwave(land, violet, 2.5f, 0.45f);
				MC_AnimeKit.Freeze(f, 1f, land);
			}

			internal static IEnumerator SageMode(MC_AbilityCtx c)
			{
				Color orange = MC_AnimeKit.Col(c, new Color(1f, 0.55f, 0.1f));
				Color green = new Color(0.45f, 0.95f, 0.45f);
				// The buff lasts at least 1 s.
				float secs = Mathf.Max(1f, c.duration);
				float charge = MC_AnimeKit.Charge(c, 1f);
				// A zero charge skips the gathering phase completely.
				if (charge > 0f)
				{
					// gathering nature energy — rooted and fully exposed until the toad mode takes
					MC_AnimeKit.Root(c, charge + 0.05f);
					// The upright hold runs 0.25 s longer than the root, so it covers the moment
					// the root ends.
					MC_StayUpright.For(c.data, charge + 0.3f);
					// a green SWIRL grows around the body while the energy gathers
					MC_FxSwirl.Make(c.data.mainRig.transform, green, 3f, 0.5f, charge, 4, 240, new Vector3());
					float c0 = Time.time;
					while (Time.time < c0 + charge)
					{
						if (!MC_PFx.Alive(c.data)) yield break;
						// An interruption since the charge began notes the slot and ends the
						// ability before any buff is applied.
						if (c.host != null && c.host.Interrupted(c0))
						{
							MC_FloatText.Show(c.data.mainRig.transform, "NATURE ENERGY LOST", new Color(1f, 0.4f, 0.3f));
							c.host.NoteInterrupted(c.slot);
							yield break;
						}
						MC_FxPlus.Streaks(c.Pos + UnityEngine.Random.onUnitSphere * 2.5f, green, 2, -3f, 0.5f, 0.08f, 0);
						yield return new WaitForSeconds(0.06f);
					}
				}
				if (!MC_PFx.Alive(c.data)) yield break;

				// THE TOAD MODE PROCEDURE
				MC_Banner.Show("SAGE MODE", orange);
				MC_FxPlus.Eruption(c.Feet, orange, 0.8f, false);
				MC_Redo.Shockwave(c.Feet, orange, 6f, 0.45f);
				MC_FxPlus.Streaks(c.Pos, green, 30, 8f, 0.6f, 0.1f, 0.2f);
				MC_AnimeKit.Aura(c, secs, orange, 1.2f, 0.3f, 0.15f, c.amount, 0);
				MC_Vfx.GlowEyes(c.unit, new Color(1f, 0.75f, 0.1f), secs);
				if (c.host != null)
				{
					// Max keeps a larger dodge bonus or a later expiry that is already in place.
					c.host.dodgeBonus = Mathf.Max(c.host.dodgeBonus, 30f);
					c.host.dodgeBonusUntil = Mathf.Max(c.host.dodgeBonusUntil, Time.time + secs);
				}
				// TECHNIQUE: nearby foes get struck by unseen ki, with a bit of a delay between hits
				float end = Time.time + secs;
				float next = 0f;
				while (Time.time < end && MC_PFx.Alive(c.data))
				{
					if (Time.time >= next)
					{
						// Only the nearest foe within 3.8 units is struck.
						DataHandler t = MC_PQ.Nearest(c.Pos, 3.8f, true, c.Team, false, null);
						if (t != null)
						{
							// After a hit the next strike waits 0.9 s. With no foe in range it
							// checks again after 0.15 s.
							next = Time.time + 0.9f;
							Vector3 dir = Flat(t.mainRig.position - c.Pos);
							MC_Fx3.AirBlast(c.Pos + Vector3.up * 0.3f, dir, 3.5f, 25f, orange, 0.6f);
							MC_Redo.Impact(t.mainRig.position, orange, 1.3f, MC_Redo.ImpactStyle.Blunt);
							MC_FxPlus.Streaks(t.mainRig.position, green, 10, 4f, 0.3f, 0.08f, 0);
							// Damage is 40 + 2 × amount, so amount 10 deals 60.
							MC_AnimeKit.Hurt(c, t, 40f + c.amount * 2f, dir * 12f, 4f);
						}
						else next = Time.time + 0.15f;
					}
					yield return null;
				}
			}

			internal static IEnumerator Clones(MC_AbilityCtx c)
			{
				// COUNT sets how many copies (twice the count, 2 to 10), AMOUNT sets the health of each.
				Color orange = MC_AnimeKit.Col(c, new Color(1f, 0.6f, 0.2f));
				// count 1 gives 2 copies, count 3 gives 6, and any count of 5 or more gives 10.
				int copies = Mathf.Clamp(c.count * 2, 2, 10);
				// amount 50 gives each copy 20 health.
				float hp = Mathf.Clamp(c.amount * 0.4f, 1f, 100f);
				MC_HeroFx.Say(c.data, "SHADOW CLONE JUTSU!", orange, 0.9f, 1.6f);
				MC_Redo.AuraBurst(c.data.mainRig.transform, orange, 0.35f);
				MC_FxPlus.Glow(c.Pos + Vector3.up * 0.3f + c.Forward * 0.4f, orange, 1.6f, 0.3f, true);
				yield return Wait(c, 0.25f);
				// Checked after the wind-up because the caster may have died during it.
				if (!MC_PFx.Alive(c.data)) yield break;
				// The spot is captured before the caster moves, so the poofs, copies and log all
				// share the original position.
				Vector3 at = c.Pos;
				for (int i = 0; i < copies; i++)
					MC_FxRework.Poof(at + Quaternion.AngleAxis(i * 360f / copies, Vector3.up) * Vector3.forward * 2f, 1.4f);
				MC_FxRework.Poof(at, 1.8f);
				MC_Redo.Shockwave(MC_PFx.Ground(at), Color.white, 4f, 0.4f);
				// summon the copies around the caster's spot
				if (c.host != null) c.host.SummonCopies(c.bp, copies, at, hp, orange, Mathf.Max(20f, c.duration));
				// A random side, 3 units left or right, perpendicular to the caster's facing.
				Vector3 there = Vector3.Cross(Vector3.up, c.Forward) * (UnityEngine.Random.value < 0.5f ? 3f : -3f);
				// a log is left where the caster stood, and the caster steps aside
				GameObject log = MC_SeriesLook.Model.Box(new Color(0.45f, 0.3f, 0.18f), new Vector3(0.45f, 1.4f, 0.45f), 3f);
				log.transform.position = MC_PFx.Ground(at) + Vector3.up * 0.7f;
				log.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 12f);
				MC_UnitOps.Teleport(c.data, there);
			}

			internal static IEnumerator Susanoo(MC_AbilityCtx c)
			{
				// swings at the nearest foe, alternating a wide crescent and a narrow, harder cleave
				Color col = MC_AnimeKit.Col(c, new Color(0.6f, 0.3f, 1f));
				float secs = Mathf.Max(0.5f, c.duration);
				float reach = Mathf.Max(2f, c.radius);
				MC_FxPlus.Pillar(c.Feet, col, 1.6f, 8f, 0.6f);
				MC_Redo.Shockwave(c.Feet, col, reach + 2f, 0.45f);
				MC_AnimeKit.Aura(c, secs, col, 1f, 0f, 0.6f, 0f, 0);
				float end = Time.time + secs;
				// The first swing waits for the charge.
				float next = Time.time + MC_AnimeKit.Charge(c, 0.5f);
				int swing = 0;
				while (Time.time < end && MC_PFx.Alive(c.data))
				{
					if (Time.time >= next)
					{
						DataHandler t = MC_PQ.Nearest(c.Pos, reach + 2f, true, c.Team, false, null);
						if (t == null) { next = Time.time + 0.15f; yield return null; continue; }
						next = Time.time + 1f;
						Vector3 dir = Flat(t.mainRig.position - c.Pos);
						// The post-increment makes even swings (the first is 0) crescents and odd
						// swings cleaves.
						bool cleave = (swing++) % 2 == 1;
						if (cleave)
						{
							MC_Redo.Slash(c.Pos + dir * reach * 0.5f + Vector3.up * 2f, dir, col, reach * 0.6f, MC_Redo.SlashStyle.Cleave);
							MC_Redo.Debris(MC_PFx.Ground(c.Pos + dir * reach * 0.7f), col, 1.2f);
						}
						else
						{
							MC_Redo.Slash(c.Pos + Vector3.up * 2.2f, dir, col, reach, MC_Redo.SlashStyle.Crescent);
						}
						MC_CamShake.ShakeDir(dir, 0.2f, 0.2f);
						foreach (DataHandler f in MC_AnimeKit.Foes(c, c.Pos, reach + 0.5f))
						{
							// The hit check uses reach + 0.5 and a cone of 35 degrees for a cleave
							// or 75 for a crescent. A foe found at reach + 2 can still miss.
							if (Vector3.Angle(Flat(f.mainRig.position - c.Pos), dir) > (cleave ? 35f : 75f)) continue;
							// A cleave deals 1.4 times the damage of a crescent.
							MC_AnimeKit.Hurt(c, f, c.amount * (cleave ? 1.4f : 1f), dir * 8f, cleave ? 1f : 3f);
							MC_Redo.Impact(f.mainRig.position, col, 1f, cleave ? MC_Redo.ImpactStyle.Pierce : MC_Redo.ImpactStyle.Blunt);
						}
					}
					yield return null;
				}
			}

			internal static IEnumerator TruthOrbs(MC_AbilityCtx c)
			{
				// THE TRUTH ORBS — COUNT = HOW MANY; each shot is TARGETED so it lands on ITS foe
				int n = Mathf.Clamp(c.count, 1, 12);
				Color black = new Color(0.03f, 0.02f, 0.05f);
				Color purple = MC_AnimeKit.Col(c, new Color(0.55f, 0.3f, 0.9f));
				List<GameObject> orbs = new List<GameObject>();
				for (int i = 0; i < n; i++)
				{
					GameObject o = MC_Vfx.Orb(black, 0.45f, true);
					o.transform.position = c.Pos;
					orbs.Add(o);
				}
				MC_FxPlus.Glow(c.Pos + Vector3.up, purple, 3f, 0.4f, true);
				float end = Time.time + Mathf.Max(1f, c.duration);
				float nextShot = Time.time + MC_AnimeKit.Charge(c, 0.6f);
				float spin = 0f;
				// Orbs still in the list are destroyed when the loop ends or the enumerator is
				// disposed.
				try
				{
					// The loop also ends once every orb has been fired.
					while (Time.time < end && MC_PFx.Alive(c.data) && orbs.Count > 0)
					{
						spin += 50f * Time.deltaTime;
						// a spinning ring behind the caster, upright and facing where they're aimed
						Vector3 hub = c.Pos - c.Forward * 0.7f + Vector3.up * 0.9f;
						Vector3 side = Vector3.Cross(Vector3.up, c.Forward);
						for (int i = 0; i < orbs.Count; i++)
						{
							if (orbs[i] == null) continue;
							// Spacing is worked out from the current count, so the remaining orbs
							// spread out evenly again after each shot.
							float a = (spin + i * 360f / orbs.Count) * Mathf.Deg2Rad;
							Vector3 slot = hub + (side * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)) * 0.9f;
							// A 0.2 lerp each frame eases orbs toward their moving slots instead
							// of snapping them there.
							orbs[i].transform.position = Vector3.Lerp(orbs[i].transform.position, slot, 0.2f);
						}
						if (Time.time >= nextShot)
						{
							// The timer resets before the target check, so an empty search also
							// waits 0.6 s.
							nextShot = Time.time + 0.6f;
							DataHandler t = MC_PQ.Nearest(c.Pos, c.radius, true, c.Team, false, null);
							if (t != null)
							{
								// The last orb is removed from the list before its null check, so
								// a destroyed orb still uses up a shot. Removing it also keeps the
								// finally block from destroying an orb in flight.
								GameObject shot = orbs[orbs.Count - 1];
								orbs.RemoveAt(orbs.Count - 1);
								if (shot != null)
								{
									MC_FxPlus.Glow(shot.transform.position, purple, 1.4f, 0.2f, true);
									MC_Vfx.Trail(shot.transform, purple, 0.25f, 0.2f, 2f);
									float dmg = c.amount;
									// The flight runs as its own coroutine on MC_Redo.R, so it
									// continues after this one ends. dmg is captured for the
									// arrival callback.
									MC_Redo.R.StartCoroutine(MC_AnimeKit.Fly(c, shot, shot.transform.position, t, shot.transform.position + c.Forward * c.radius, 26f, delegate(Vector3 at)
									{
										MC_Redo.Impact(at, black, 1.4f, MC_Redo.ImpactStyle.Dark);
										MC_FxPlus.Glow(at, purple, 2f, 0.25f, true);
										// Every foe within 2 units of the arrival point is hurt
										// and knocked away from it.
										foreach (DataHandler f in MC_AnimeKit.Foes(c, at, 2f))
											MC_AnimeKit.Hurt(c, f, dmg, Flat(f.mainRig.position - at) * 6f, 2f);
									}, false, 0f, 40f));
								}
							}
						}
						yield return null;
					}
				}
				finally
				{
					foreach (GameObject o in orbs)
						if (o != null) UnityEngine.Object.Destroy(o);
				}
			}
		}
	}
}
