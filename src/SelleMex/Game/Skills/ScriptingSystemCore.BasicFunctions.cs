/*
 * Feeds game data and helpers into the Lua state held in env: skill and item definitions go both
 * into C# lookup maps and into global Lua tables, enum members become integer globals, a Lua
 * prelude of 2D vector and range helpers is run, and a native Include function is registered for
 * loading further scripts.
 */
using System;
using System.Collections.Generic;
using KeraLua;
using Artemis;
using Artemis.Manager;
using SelleMex.Data;

namespace SelleMex.Game.Skills {
	public partial class ScriptingSystemCore {
		public void LoadDefinitions(IEnumerable<SkillDefinition> skillDefs, IEnumerable<SelleMex.Data.Item.ItemDefinition> itemDefs) {
			var skillDefsLuaData = new Dictionary<object, Dictionary<string, object>>();
			var itemDefsLuaData = new Dictionary<object, Dictionary<string, object>>();
			// The maps are cleared before refilling, so a reload replaces earlier definitions; a
			// repeated ReadableId keeps the last definition seen.
			itemDefMap.Clear();
			itemDefIdMap.Clear();
			skillDefMap.Clear();
			// A null sequence leaves its map empty, and an empty Lua table is still published.
			if(skillDefs != null) {
				foreach(var skillDef in skillDefs) {
					skillDefsLuaData[skillDef.ReadableId] = skillDef.ToKeyValues();
					skillDefMap[skillDef.ReadableId] = skillDef;
				}
			}
			if(itemDefs != null) {
				foreach(var itemDef in itemDefs) {
					itemDefsLuaData[itemDef.ReadableId] = itemDef.ToKeyValues();
					itemDefMap[itemDef.ReadableId] = itemDef;
					// Items are also indexed by numeric Id here, while Lua only sees them keyed by
					// ReadableId.
					itemDefIdMap[itemDef.Id] = itemDef;
				}
			}
			ScriptEngineUtils.SetGlobalTableOfKeyValues(env, "skillDef", skillDefsLuaData);
			ScriptEngineUtils.SetGlobalTableOfKeyValues(env, "itemDef", itemDefsLuaData);
		}

		private void SetGlobalConstants() {
			foreach(var type in new Type[]{
				typeof(QueryFlags),
				typeof(SelleMex.Data.EffectType),
				typeof(SelleMex.Data.Item.ItemContainerType),
				typeof(SelleMex.Data.WeaponType),
				typeof(SelleMex.Data.ArmorType),
				typeof(SelleMex.Data.SkillFamily),
				typeof(SelleMex.Data.InteractionType),
				typeof(SelleMex.Data.DamageType),
				typeof(ACAiControlled.AiCastType),
				typeof(ACAiControlled.AiMovementType),
				typeof(SelleMex.Data.Clan.Clan.ClanRight),
				typeof(ACRank.RankType),
			}) {
				// Member names are published without a type prefix, so if two listed enums share a
				// name, the later one in the list sets that global.
				foreach(var value in Enum.GetValues(type)) {
					ScriptEngineUtils.SetGlobal(env, value.ToString(), (int)value);
				}
			}
		}
		protected Artemis.Entity FindEntityByUniqueId(long uniqueId) {
			// Returns null when no game interface is attached.
			if(gameInterface == null)
				return null;
			return gameInterface.GetEntityWorld().EntityManager.GetEntityByUniqueId(uniqueId);
		}

		/// <summary>
		///  includes some basic lua functions which always should be defined
		/// </summary>
		private void SetupBasicFunctions() {
			// Vectors are two-element Lua arrays; X and Y read nil or missing entries as 0, so
			// VAdd(nil, {1,2}) gives {1,2}. VNorm returns {0,0} for zero length instead of
			// dividing by zero, and MapInto clamps first, so MapInto(15, 0, 10, 0, 100) gives 100.
			ScriptEngine.RunAnyCode(env, @"
function X(v)
	return (v and v[1]) or 0
end

function Y(v)
	return (v and v[2]) or 0
end

function V(x,y)
	return {x,y}
end

function VAdd(a,b)
	return V(X(a)+X(b), Y(a)+Y(b))
end

function VSub(a,b)
	return V(X(a)-X(b), Y(a)-Y(b))
end

function VMul(v,s)
	return V(X(v)*s, Y(v)*s)
end

function VLen(v)
	local x = X(v)
	local y = Y(v)
	return math.sqrt(x*x+y*y)
end

function VLerp(a,b,f)
    return VAdd(a, VMul(VFromTo(a,b), f))
end

function VFromTo(a,b)
	return VSub(b,a)
end

function VDot(a,b)
	return X(a)*X(b) + Y(a)*Y(b)
end

function VDist(a,b)
	return VLen(VFromTo(a,b))
end

function VNorm(v)
    local l = VLen(v)
    if l > 0 then
        return VMul(v, 1 / l)
    else
        return V(0,0)
    end
end

function VLenTo(v, l)
    return VMul(VNorm(v), l)
end

function Clamp(v, min, max)
    if v < min then return min
    else 
        if v > max then return max
        else return v end
    end
end

function MapInto(srcValue, srcMin, srcMax, dstMin, dstMax)
    local r = (Clamp(srcValue, srcMin, srcMax) - srcMin) / (srcMax - srcMin)
    return (dstMin + (dstMax - dstMin) * r)
end

function VOrthoCW(v)
    return V(Y(v), -X(v))
end

function VOrthoCCW(v)
    return V(-Y(v), X(v))
end

function VEqual(v, v2)
    return X(v) == X(v2) and Y(v) == Y(v2)
end

if not unpack then unpack = table.unpack end

", false);
		}


		/// <summary>
		///  binds some basic low level functions
		/// </summary>
		private void BindBasicFunction() {
			if(log.IsInfoEnabled) {
				log.Info(string.Format("binding basic interface"));
			}

			PushAndStoreNativeCall(env, new LuaNativeFunction((LuaState l) => {
				var fileName = ScriptEngineUtils.ToReadableString(env, 1);
				if(log.IsInfoEnabled) {
					log.InfoFormat("including lua file {0}", fileName);
				}
				// A missing file is only logged; the Lua caller gets no error.
				if(balancingFile.ExistsFile(fileName)) {
					LoadScript(balancingFile.ReadFile(fileName), true);
				} else {
					if(log.IsErrorEnabled) {
						log.ErrorFormat("failed including, lua file {0} does not exist", fileName);
					}					
				}

				// Returns zero results to Lua.
				return 0;
			}));
			// Assigns the function just pushed to the global Include, so scripts call
			// Include(fileName).
			Lua.LuaNetSetGlobal(env.Ptr, "Include");
		}

	}
}
