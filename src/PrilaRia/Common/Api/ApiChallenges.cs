/*
 * Wraps a remote challenge and progression service. Each public method returns a Deferred at once
 * and settles it later with one of: levels, player status, rewards, customization layers, active
 * challenges, or a plain success or yes/no answer. Outside test mode a method builds a client and
 * request via PrepareClient and PrepareRequest, hands both with the Deferred to ApiStats, then
 * sends the request asynchronously. The response callback parses the JSON body into the nested
 * data classes and resolves, or logs and rejects on any exception. The shared IsTesting flag
 * switches each method to canned data or an immediate rejection, so the Deferred is already
 * settled before the caller sees it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Boomlagoon.JSON;
using log4net;
using Promises;
using RestSharp;
using RestSharp.Deserializers;
using PrilaRia.Common;

namespace PrilaRia.Common.Api
{
	/// <summary>
	/// Holds no per-call state beyond the IsTesting flag and the static logger; each call gets its
	/// own client from PrepareClient and builds a new request.
	/// </summary>
	public class ApiChallenges : AbstractApi
	{
		/// <summary>
		/// Pairs a level number with an XP value; in the test table both rise together, from level
		/// 1 at 0 XP up to level 13.
		/// </summary>
		public class LevelInfo
		{
			public int Level;
			public int Xp;
		}

		public class Challenge
		{
			public string Id;
			public string Name;
			public int UnixTimestampStart;
			public int UnixTimestampEnd;
			public string Group;
			public string Type;
			public int ScoreCurrent;
			public int ScoreGoal;
			public int Xp;
			public string Image;
			public bool CanRedraw;
			public string Text;
			public int Slot;

			/// <summary>
			/// Fraction of the goal reached, with no clamping: 3 of 10 gives 0.3, while 12 of 10
			/// gives 1.2. A goal of zero or below returns 0 instead of dividing, so such a
			/// challenge reports no progress.
			/// </summary>
			public float Progress
			{
				get 
				{ 
					if (ScoreGoal <= 0)
						return 0;

					return ((float)ScoreCurrent) / ((float)ScoreGoal); 
				}
			}
		}

		public class Reward
		{
			public string Id;
			public string Name;
			public string Type;
			public int UnlockXp;
			public string Image;
			public string Text;
		}

		/// <summary>
		/// Before-and-after XP and level from RequestRewards; the test data shows a move from 90 to
		/// 1133 XP and from level 4 to 5.
		/// </summary>
		public class RewardChanges
		{
			public int XpOld;
			public int XpNew;
			public int LevelOld;
			public int LevelNew;
			/// <summary>
			/// Filled from the rewards array in RequestRewards, where unlock_xp is not read, so
			/// UnlockXp stays 0 on these items.
			/// </summary>
			public List<Reward> Rewards;
		}

		public class Status
		{
			public string Id;
			public string Name;
			public int Level;
			public int Xp;
			public string Title;
			/// <summary>
			/// Built in GetStatus from separate top-level r, g and b numbers rather than from a
			/// nested object.
			/// </summary>
			public ColorInfo Color;
			public string Image;
			/// <summary>
			/// In the test data these match CustomizeEntry ids such as avatar_1 and background_0,
			/// and SetStatus posts a list of the same form.
			/// </summary>
			public List<string> ActiveEntryIds;
		}

		/// <summary>
		/// Width and Height plus the layer list; both lookups below search the layers by entry Id
		/// and return null when Layers is null or nothing matches.
		/// </summary>
		public class CustomizeInfo
		{
			public int Width;
			public int Height;
			public List<CustomizeLayer> Layers;

			/// <summary>
			/// Flattens every layer's entries in list order and returns the Type of the first entry
			/// whose Id equals id. The Type is the entry's own field, not its layer's, and a
			/// duplicate Id in a later layer is never reached.
			/// </summary>
			public string GetEntryTypeByImageId(string id)
			{
				if (Layers == null)
					return null;

				var entry = Layers.SelectMany(it => it.Entries).FirstOrDefault(it => it.Id == id);
				if (entry == null)
					return null;

				return entry.Type;
			}

			/// <summary>
			/// Returns the Id of the first layer holding an entry with this id, skipping layers
			/// whose Entries is null. With the test data, avatar_1 gives avatar and border_2 gives
			/// border.
			/// </summary>
			public string GetGroupIdByImageId(string id)
			{
				if (Layers == null)
					return null;

				var entry = Layers.FirstOrDefault(it => it.Entries != null && it.Entries.Any(it2 => it2.Id == id));
				if (entry == null)
					return null;

				return entry.Id;
			}
		}

		public class ColorInfo
		{
			/// <summary>
			/// Channels run 0 to 255; the parsers fill them by casting the JSON number to byte,
			/// which drops any fraction.
			/// </summary>
			public byte R;
			public byte G;
			public byte B;
		}

		public class CustomizeLayer
		{
			public string Id;
			public string Name;
			/// <summary>
			/// Two independent orderings: in the test data the title layer has UIOrder -1 while its
			/// RenderOrder is 0, and several layers share a RenderOrder, so neither value is
			/// unique.
			/// </summary>
			public int UIOrder;
			public int RenderOrder;
			public List<CustomizeEntry> Entries;
			public string Type;
		}

		public class CustomizeEntry
		{
			public string Id;
			public string Image;
			public int OffsetX;
			public int OffsetY;
			public int Width;
			public int Height;
			public string Name;
			/// <summary>
			/// The server parser always creates this from the entry's r, g and b numbers, but
			/// several test entries leave it null, so code reading it meets null in test mode.
			/// </summary>
			public ColorInfo Color;
			public string Type;
		}

		/// <summary>
		/// Shared by all instances; each failure path checks IsErrorEnabled before logging.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger (typeof(ApiChallenges));

		/// <summary>
		/// Read when each method is called, not in the callbacks, so changing it only affects later
		/// calls; while true, no request is sent.
		/// </summary>
		public bool IsTesting = false;

		/// <summary>
		/// Runs the action at once on the calling thread; the ResolveReject helpers build on it, so
		/// whatever it does decides when they settle.
		/// </summary>
		private void Delay (Action fun)
		{
			fun.Invoke();
		}

		/// <summary>
		/// Runs fun through Delay and resolves d when fun returns normally; if fun throws, the
		/// message and exception are logged and d is rejected instead. A caller attaching handlers
		/// to the returned d therefore sees a settled Deferred.
		/// </summary>
		private Deferred ResolveReject (Deferred d, Action fun)
		{
			Delay (() => 
				{
					try { 
						fun.Invoke();
						d.Resolve(); 
					} catch (Exception e) { 
						if (log.IsErrorEnabled) {
							log.Error(e.Message, e);
						}
						d.Reject(); 
					}
				});

			return d;
		}

		/// <summary>
		/// Works like the non-generic helper, but the value fun returns becomes the resolution;
		/// when fun throws, Resolve is never reached and d is rejected without a value.
		/// </summary>
		private Deferred<T> ResolveReject<T> (Deferred<T> d, Func<T> fun)
		{
			Delay (() => 
				{
					try { 
						d.Resolve(fun.Invoke()); 
					} catch (Exception e) { 
						if (log.IsErrorEnabled) {
							log.Error(e.Message, e);
						}
						d.Reject(); 
					}
				});

			return d;
		}

		public ApiChallenges (string url) : base(url, null)
		{
		}

		/// <summary>
		/// Test mode resolves synchronously with a fixed 13-level table whose XP doubles from 20 up
		/// to 2560 at level 9, then grows in larger steps to 1000000 at level 13. Otherwise the
		/// body is read as a JSON array of objects with level and xp.
		/// </summary>
		public Deferred<List<LevelInfo>> GetLevels (string sessionId)
		{
			Deferred<List<LevelInfo>> d = new Deferred<List<LevelInfo>> ();

			if (IsTesting)
			{
				d.Resolve (new List<LevelInfo>() 
					{
						new LevelInfo() { Xp = 0, Level = 1 },
						new LevelInfo() { Xp = 20, Level = 2 },
						new LevelInfo() { Xp = 40, Level = 3 },
						new LevelInfo() { Xp = 80, Level = 4 },
						new LevelInfo() { Xp = 160, Level = 5 },
						new LevelInfo() { Xp = 320, Level = 6 },
						new LevelInfo() { Xp = 640, Level = 7 },
						new LevelInfo() { Xp = 1280, Level = 8 },
						new LevelInfo() { Xp = 2560, Level = 9 },
						new LevelInfo() { Xp = 5000, Level = 10 },
						new LevelInfo() { Xp = 10000, Level = 11 },
						new LevelInfo() { Xp = 100000, Level = 12 },
						new LevelInfo() { Xp = 1000000, Level = 13 }
					});
			} else
			{
				var client = PrepareClient();
				var request = PrepareRequest("/listLevels", Method.GET, sessionId);
				// ApiStats receives the client, request and Deferred before ExecuteAsync, so it is
				// called before the response callback can run.
				ApiStats.TrackRequestWithPromise(client, request, d);
				// Runs when RestSharp finishes the request. The HTTP status is not checked here,
				// so only a body that parses into the expected fields leads to a resolve.
				client.ExecuteAsync(request, response => 
					{
						try
						{
							var items = JSONArray.Parse(response.Content);
							// Numbers arrive as doubles and are cast to int, dropping any
							// fraction; a missing field or a non-object element ends in an
							// exception and so in the catch below.
							d.Resolve(items.Select(it => it.Obj).Select(it => new LevelInfo() 
								{ 
									Level = (int)it["level"].Number,
									Xp = (int)it["xp"].Number
								}).ToList());
						}
						catch (Exception e) 
						{
							// The exception is logged under a fixed message and then dropped, so
							// the rejection itself carries no reason.
							if (log.IsErrorEnabled) log.Error ("failed to get level list", e);
							d.Reject (); 
						}		
					});
			}

			return d;		
		}

		/// <summary>
		/// Test mode resolves with a fixed player whose Color has only R set, leaving G and B at 0.
		/// </summary>
		public Deferred<Status> GetStatus (string sessionId)
		{
			Deferred<Status> d = new Deferred<Status> ();

			if (IsTesting)
			{
				d.Resolve (new Status() 
					{
						Id = "oijfds", Name = "TestPlayer", Xp = 102, Level = 4, Title = "The Uber", Image = "http://assets.game-studio.example/blog/embed/img/robe_preview.png",
						Color = new ColorInfo() { R = 150 },
						ActiveEntryIds = new List<string>() { "avatar_1", "background_0" }
					});
			} else
			{
				var client = PrepareClient();
				var request = PrepareRequest("/getStatus", Method.GET, sessionId);
				ApiStats.TrackRequestWithPromise(client, request, d);
				client.ExecuteAsync(request, response => 
					{
						try
						{
							// Expects a single JSON object; r, g and b sit beside the other fields
							// and are combined here into one ColorInfo.
							JSONObject json = JSONObject.Parse(response.Content);
							d.Resolve(new Status() 
								{ 
									Id = json["id"].Str,
									Name = json["name"].Str,
									Title = json["title"].Str,
									Level = (int) json["level"].Number,
									Xp = (int) json["xp"].Number,
									Color = new ColorInfo() { R = (byte) json["r"].Number, G = (byte) json["g"].Number, B = (byte) json["b"].Number },
									Image = json["image"].Str,
									ActiveEntryIds = json["active_entry_ids"].Array.Select(it => it.Str).ToList()
								});
						}
						catch (Exception e) 
						{
							if (log.IsErrorEnabled) log.Error ("failed to get challenge status", e);
							d.Reject (); 
						}		
					});
			}

			return d;		
		}

		/// <summary>
		/// Test mode rejects at once and sends nothing.
		/// </summary>
		public Deferred SetStatus (string sessionId, List<string> activeEntryIds)
		{
			Deferred d = new Deferred ();

			if (IsTesting)
			{
				d.Reject ();
			} else
			{
				var client = PrepareClient();
				var request = PrepareRequest("/setStatus", Method.POST, sessionId);
				// RestSharp serializes the id list into the POST body in the request's configured
				// format before the request is tracked and sent.
				request.AddBody(activeEntryIds);
				ApiStats.TrackRequestWithPromise(client, request, d);

				client.ExecuteAsync(request, response => 
					{
						try
						{
							// Resolves only when the request completed with a success status code;
							// the body is not inspected.
							if (response.ResponseStatus != ResponseStatus.Completed || (int)response.StatusCode < 200 || (int)response.StatusCode >= 300)
								throw new Exception("set status returned " + response.ResponseStatus + " / " + response.StatusCode);
							d.Resolve();
						}
						catch (Exception e) 
						{
							if (log.IsErrorEnabled) log.Error ("failed to set status", e);
							d.Reject (); 
						}		
					});
			}

			return d;		
		}

		/// <summary>
		/// beginXp and endXp become path segments, so 100 and 200 request /listRewards/xp/100/200.
		/// Test mode ignores both and returns three fixed rewards with UnlockXp 106, 133 and 160.
		/// </summary>
		public Deferred<List<Reward>> ListRewards (string sessionId, int beginXp, int endXp)
		{
			Deferred<List<Reward>> d = new Deferred<List<Reward>> ();

			if (IsTesting)
			{
				d.Resolve (new List<Reward>() 
					{
						new Reward() { Id = "sdoi9823", Name = "Checkerboards", UnlockXp = 106, Type = "background", Image = "http://assets.game-studio.example/blog/embed/img/robe_preview.png", Text = "Best background ever." },
						new Reward() { Id = "7777", Name = "Light Blue", UnlockXp = 133, Type = "name_color", Image = "http://assets.game-studio.example/blog/embed/img/leather_preview.png", Text = "A fancy color." },
						new Reward() { Id = "1", Name = "Avatar: Robe", UnlockXp = 160, Type = "avatar", Image = "http://assets.game-studio.example/blog/embed/img/splint_mail_preview.png", Text = "The robe avatar." },
					});
			} else
			{
				var client = PrepareClient();
				var request = PrepareRequest(string.Format("/listRewards/xp/{0}/{1}", beginXp, endXp), Method.GET, sessionId);

				ApiStats.TrackRequestWithPromise(client, request, d);

				client.ExecuteAsync(request, response => 
					{
						try
						{
							// Each array element must be an object with id, name, text, unlock_xp,
							// image and type.
							var items = JSONArray.Parse(response.Content);
							d.Resolve(items.Select(it => it.Obj).Select(it => new Reward() 
								{ 
									Id = it["id"].Str, 
									Name = it["name"].Str,
									Text = it["text"].Str,
									UnlockXp = (int) it["unlock_xp"].Number,
									Image = it["image"].Str,
									Type = it["type"].Str
								}).ToList());
						}
						catch (Exception e) 
						{
							if (log.IsErrorEnabled) log.Error ("failed to list rewards", e);
							d.Reject (); 
						}		
					});
			}

			return d;		
		}

		/// <summary>
		/// Test mode returns width and height 256 with seven layers: title, color_name, four image
		/// layers, and one of type some_type_from_the_future.
		/// </summary>
		public Deferred<CustomizeInfo> GetCustomizeInfos (string sessionId)
		{
			Deferred<CustomizeInfo> d = new Deferred<CustomizeInfo> ();

			if (IsTesting)
			{
				d.Resolve (new CustomizeInfo() 
					{ 
						Width = 256, Height = 256, 
						Layers = new List<CustomizeLayer>() 
						{
							new CustomizeLayer() { Id = "title", Name = "Title", RenderOrder = 0, UIOrder = -1, Type = "title", Entries = new List<CustomizeEntry>() {
								new CustomizeEntry() { Id = "title_0", Name = "NOOB Title" },
								new CustomizeEntry() { Id = "title_1", Name = "Awesome Title" }
								}
							},
							new CustomizeLayer() { Id = "color_name", Name = "Name Color", RenderOrder = 1, UIOrder = 0, Type = "color_name" , Entries = new List<CustomizeEntry>() {
								new CustomizeEntry() { Id = "color_red", Name = "Red", Width = 256, Height = 256, OffsetX = 0, OffsetY = 0, Image = "icon-color", Color = new ColorInfo() { R = 255, G = 0, B = 0 } },
								new CustomizeEntry() { Id = "color_green", Name = "Green", Width = 256, Height = 256, OffsetX = 0, OffsetY = 0, Image = "icon-color", Color = new ColorInfo() { R = 0, G = 255, B = 0 } },
								new CustomizeEntry() { Id = "color_blue", Name = "Blue", Width = 256, Height = 256, OffsetX = 0, OffsetY = 0, Image = "icon-color", Color = new ColorInfo() { R = 0, G = 127, B = 255 } }
								}
							},
							new CustomizeLayer() { Id = "avatar", Name = "Avatar", RenderOrder = 2, UIOrder = 1, Type = "image", Entries = new List<CustomizeEntry>() {
								new CustomizeEntry() { Id = "avatar_0", Name = "Nomad", Width = 256, Height = 256, OffsetX = 0, OffsetY = 0, Image = "http://assets.game-studio.example/challanges/avatar-0.png" },
								new CustomizeEntry() { Id = "avatar_1", Name = "Seeker", Width = 256, Height = 256, OffsetX = 0, OffsetY = 0, Image = "http://assets.game-studio.example/challanges/avatar-1.png" }
								}
							},
							new CustomizeLayer() { Id = "background", Name = "Background", RenderOrder = 0, UIOrder = 2, Type = "image", Entries = new List<CustomizeEntry>() {
								new CustomizeEntry() { Id = "background_0", Width = 256, Height = 256, OffsetX = 0, OffsetY = 0, Image = "http://assets.game-studio.example/challanges/background-0.png" },
								new CustomizeEntry() { Id = "background_1", Width = 256, Height = 256, OffsetX = 0, OffsetY = 0, Image = "http://assets.game-studio.example/challanges/background-1.png" }
								}
							},
							new CustomizeLayer() { Id = "border", Name = "Border", RenderOrder = 1, UIOrder = 3, Type = "image", Entries = new List<CustomizeEntry>() {
								new CustomizeEntry() { Id = "border_0", Width = 256, Height = 256, OffsetX = 0, OffsetY = 0, Image = "http://assets.game-studio.example/challanges/border-0.png" },
								new CustomizeEntry() { Id = "border_1", Width = 256, Height = 256, OffsetX = 0, OffsetY = 0, Image = "http://assets.game-studio.example/challanges/border-1.png" },
								new CustomizeEntry() { Id = "border_2", Width = 256, Height = 256, OffsetX = 0, OffsetY = 0, Image = "http://assets.game-studio.example/challanges/border-1.png", Color = new ColorInfo() { R = 255, G = 0, B = 0 } }
								}
							},
							new CustomizeLayer() { Id = "badge", Name = "Badge", RenderOrder = 5, UIOrder = 5, Type = "image", Entries = new List<CustomizeEntry>() {
								new CustomizeEntry() { Id = "badge_0", Width = 40, Height = 50, OffsetX = 30, OffsetY = 50, Image = "http://assets.game-studio.example/challanges/badge-0.png" },
								new CustomizeEntry() { Id = "badge_1", Width = 40, Height = 50, OffsetX = 30, OffsetY = 50, Image = "http://assets.game-studio.example/challanges/badge-1.png" }
								}
							},
							new CustomizeLayer() { Id = "future_badge", Name = "Future Badge", RenderOrder = 5, UIOrder = 5, Type = "some_type_from_the_future", Entries = new List<CustomizeEntry>() {
								new CustomizeEntry() { Id = "future_badge_99", Width = 40, Height = 50, OffsetX = 30, OffsetY = 50, Image = "http://assets.game-studio.example/challanges/badge-2.png", Color = new ColorInfo() { R = 0, G = 255, B = 0 } },
								new CustomizeEntry() { Id = "future_badge_999", Width = 40, Height = 50, OffsetX = 30, OffsetY = 50, Image = "http://assets.game-studio.example/challanges/badge-2.png", Color = new ColorInfo() { R = 255, G = 0, B = 255 } }
								}
							}
						}	
					
					});
			} else
			{
				var client = PrepareClient();
				var request = PrepareRequest("/getCustomizeInfos", Method.GET, sessionId);
				ApiStats.TrackRequestWithPromise(client, request, d);
				client.ExecuteAsync(request, response => 
					{
						try
						{
							// Parses two levels of nesting, the layers array and then each layer's
							// entries array. A missing key in any single entry rejects the whole
							// result, not just that layer.
							JSONObject json = JSONObject.Parse(response.Content);
							d.Resolve(new CustomizeInfo() { 
								Width = (int) json["width"].Number, Height = (int) json["height"].Number, 
								Layers = json["layers"].Array
									.Select(it => it.Obj)
									.Select(layer => new CustomizeLayer() { 
									Id = layer["id"].Str,
									Name = layer["name"].Str,
									UIOrder = (int) layer["ui_order"].Number,
									RenderOrder = (int) layer["render_order"].Number,
									Type = layer["type"].Str,
									Entries = layer["entries"].Array
										.Select(it => it.Obj)
										.Select(entry => new CustomizeEntry()
											{ 
												Id = entry["id"].Str, Image = entry["image"].Str, Name = entry["name"].Str,
												Width = (int)entry["width"].Number, Height = (int)entry["height"].Number,
												OffsetX = (int)entry["offset_x"].Number, OffsetY = (int)entry["offset_y"].Number,
												Color = new ColorInfo() {
													R = (byte)entry["r"].Number,
													G = (byte)entry["g"].Number,
													B = (byte)entry["b"].Number
												}, Type = entry["type"].Str
											})
										.ToList()}
									).ToList()
							}); 
						}
						catch (Exception e) 
						{
							if (log.IsErrorEnabled) log.Error ("failed to get customize infos", e);
							d.Reject (); 
						}		
					});
			}

			return d;		
		}

		/// <summary>
		/// Test mode reports XP 90 to 1133 and level 4 to 5 with one title reward.
		/// </summary>
		public Deferred<RewardChanges> RequestRewards (string sessionId)
		{
			Deferred<RewardChanges> d = new Deferred<RewardChanges> ();

			if (IsTesting)
			{
				d.Resolve (new RewardChanges() 
					{
						XpOld = 90, XpNew = 1133,
						LevelOld = 4, LevelNew = 5,
						Rewards = new List<Reward>() 
						{
							new Reward() { Id = "id_0", Name = "Test lol", Type = "title", UnlockXp = 100, Image = "minimap-bg", Text = "lolololololololo" }
						}
					});
			} else
			{
				var client = PrepareClient();
				var request = PrepareRequest("/requestRewards", Method.GET, sessionId);
				ApiStats.TrackRequestWithPromise(client, request, d);
				client.ExecuteAsync(request, response => 
					{
						try
						{
							// Reads fields through GetNumber, GetArray and GetString rather than
							// the indexer the other parsers use, and omits unlock_xp.
							JSONObject json = JSONObject.Parse(response.Content);
							d.Resolve(new RewardChanges() { 
								XpOld = (int) json.GetNumber("xp_old"), XpNew = (int) json.GetNumber("xp_new"), LevelOld = (int) json.GetNumber("level_old"), LevelNew = (int) json.GetNumber("level_new"),
								Rewards = json.GetArray("rewards").Select(it => it.Obj).Select(it2 => new Reward() { Id = it2.GetString("id"), Name = it2.GetString("name"), Type = it2.GetString("type"), Text = it2.GetString("text"), Image = it2.GetString("image")}).ToList()
							}); 
						}
						catch (Exception e) 
						{
							if (log.IsErrorEnabled) log.Error ("failed to request rewards", e);
							d.Reject (); 
						}		
					});
			}

			return d;		
		}


		/// <summary>
		/// Sends a GET with no body; as in SetStatus, test mode rejects immediately.
		/// </summary>
		public Deferred RequestFillup (string sessionId)
		{
			Deferred d = new Deferred ();

			if (IsTesting)
			{
				d.Reject ();
			} else
			{
				var client = PrepareClient();
				var request = PrepareRequest("/requestFillup", Method.GET, sessionId);
				ApiStats.TrackRequestWithPromise(client, request, d);
				client.ExecuteAsync(request, response => 
					{
						try
						{
							// Like SetStatus, this resolves only on a completed request with a
							// success status code; anything else leads to a rejection.
							if (response.ResponseStatus != ResponseStatus.Completed || (int)response.StatusCode < 200 || (int)response.StatusCode >= 300)
								throw new Exception("fillup returned " + response.ResponseStatus + " / " + response.StatusCode);
							d.Resolve();
						}
						catch (Exception e) 
						{
							if (log.IsErrorEnabled) log.Error ("failed to request fillup", e);
							d.Reject (); 
						}		
					});
			}

			return d;		
		}


		/// <summary>
		/// challengeId is appended to the path as given, so abc requests /requestRedraw/abc; test
		/// mode rejects at once rather than resolving false.
		/// </summary>
		public Deferred<bool> RequestRedraw (string sessionId, string challengeId)
		{
			Deferred<bool> d = new Deferred<bool> ();

			if (IsTesting)
			{
				d.Reject ();
			} else
			{
				var client = PrepareClient();
				var request = PrepareRequest("/requestRedraw/" + challengeId, Method.GET, sessionId);
				ApiStats.TrackRequestWithPromise(client, request, d);
				client.ExecuteAsync(request, response => 
					{
						try
						{
							// The result is whether the lower-cased body contains true, so true,
							// True or {"ok":true} all give true. The status code is not checked,
							// so an error body without that text resolves false instead of
							// rejecting.
							d.Resolve(response.Content.ToLower().Contains("true"));
						}
						catch (Exception e) 
						{
							if (log.IsErrorEnabled) log.Error ("failed to request redraw", e);
							d.Reject (); 
						}		
					});
			}

			return d;		
		}


		/// <summary>
		/// Test challenges start 10 or 20 seconds before the current timestamp, and each ends a
		/// fixed offset after its start, e.g. 726 for the first. Slot is not set there and stays 0.
		/// </summary>
		public Deferred<List<Challenge>> ListActiveChallenges (string sessionId)
		{
			Deferred<List<Challenge>> d = new Deferred<List<Challenge>> ();

			if (IsTesting)
			{
				d.Resolve (new List<Challenge>() 
					{
						new Challenge() { Id = "sdoi9823", Name = "Meteor Looter", ScoreCurrent = 3, ScoreGoal = 10, Type = "daily", Group = "loot", Xp = 75, UnixTimestampStart = TimeUtils.UnixTimestamp() - 10, UnixTimestampEnd = (int)(TimeUtils.UnixTimestamp() - 10 + 726f), 
							Image = "http://assets.game-studio.example/blog/embed/img/challenge_meteor.png", CanRedraw = true, Text = "Loot <color=#0f0>10</color> meteors." },
						new Challenge() { Id = "sdfsdf", Name = "Crap Looter", ScoreCurrent = 1, ScoreGoal = 10, Type = "daily", Group = "loot", Xp = 25, UnixTimestampStart = TimeUtils.UnixTimestamp() - 20, UnixTimestampEnd = (int)(TimeUtils.UnixTimestamp() - 20 + 15480.001f), 
							Image = "http://assets.game-studio.example/blog/embed/img/challenge_carcass.png", CanRedraw = false, Text = "Collect <color=#0f0>10</color> units of crap." },
						new Challenge() { Id = "123", Name = "Guard Hunter", ScoreCurrent = 2, ScoreGoal = 10, Type = "weekly", Group = "hunt", Xp = 75, UnixTimestampStart = TimeUtils.UnixTimestamp() - 10, UnixTimestampEnd = (int)(TimeUtils.UnixTimestamp() - 10 + 93600f), 
							Image = "http://assets.game-studio.example/blog/embed/img/mob_preview.png", CanRedraw = true, Text = "Hunt down <color=#0f0>10</color> blub npcs." },
						new Challenge() { Id = "craft1", Name = "Armor Crafter.", ScoreCurrent = 0, ScoreGoal = 1, Type = "monthly", Group = "craft", Xp = 500, UnixTimestampStart = TimeUtils.UnixTimestamp() - 10, UnixTimestampEnd = (int)(TimeUtils.UnixTimestamp() - 10 + 622080f), 
							Image = "http://assets.game-studio.example/blog/embed/img/escape_preview.png", CanRedraw = false, Text = "Craft an armor of any kind." }
					});
			} else
			{
				var client = PrepareClient();
				var request = PrepareRequest("/listActive", Method.GET, sessionId);
				ApiStats.TrackRequestWithPromise(client, request, d);
				client.ExecuteAsync(request, response => 
					{
						try
						{
							var items = JSONArray.Parse(response.Content);
							// ts_start and ts_end fill the timestamps, can_redraw must be a JSON
							// boolean, and slot is read only on this path.
							d.Resolve(items.Select(it => it.Obj).Select(it => new Challenge() 
								{ 
									Id = it["id"].Str, 
									Name = it["name"].Str,
									Type = it["type"].Str,
									Text = it["text"].Str,
									Image = it["image"].Str,
									Group = it["group"].Str,
									Xp = (int)it["xp"].Number,
									ScoreCurrent = (int)it["score_current"].Number,
									ScoreGoal = (int)it["score_goal"].Number,
									UnixTimestampStart = (int)it["ts_start"].Number,
									UnixTimestampEnd = (int)it["ts_end"].Number,
									CanRedraw = it["can_redraw"].Boolean,
									Slot = (int) it["slot"].Number
								}).ToList());
						}
						catch (Exception e) 
						{
							if (log.IsErrorEnabled) log.Error ("failed to get active challenges", e);
							d.Reject (); 
						}		
					});
			}

			return d;		
		}


		/// <summary>
		/// Test mode answers true at once; otherwise the answer comes from the body text, the same
		/// way as in RequestRedraw.
		/// </summary>
		public Deferred<bool> IsActive (string sessionId)
		{
			Deferred<bool> d = new Deferred<bool> ();

			if (IsTesting)
			{
				d.Resolve (true);
			} else
			{
				var client = PrepareClient();
				var request = PrepareRequest("/isActive", Method.GET, sessionId);
				ApiStats.TrackRequestWithPromise(client, request, d);
				client.ExecuteAsync(request, response => 
					{
						try
						{
							d.Resolve(response.Content.ToLower().Contains("true"));
						}
						catch (Exception e) 
						{
							if (log.IsErrorEnabled) log.Error ("failed to get is active state", e);
							d.Reject (); 
						}		
					});
			}

			return d;		
		}
	}
}
