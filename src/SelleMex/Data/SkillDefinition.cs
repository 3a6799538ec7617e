/*
 * Describes one skill as data: timings, costs and ranges as ScalingNumber values that vary with
 * points spent, along with asset and script names, tags, family and preview shape. Extra values
 * from ini files live in AdditionalValues, which is not serialized, and in
 * AdditionalValuesIniLiterals, which is. After deserialization they are rebuilt by parsing the
 * stored text through GuessIniLiteralType. ToKeyValues merges fields and extra values into one
 * cached map, which ReplaceValues uses to fill #KEY# placeholders in translated descriptions that
 * are cached per points spent.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using SelleMex.Data.Scripting;
using SelleMex.Data.Skill;
using SelleMex.Data.Core;
using SelleMex.Utils;
using log4net;
using SelleMex.Game.Helpers;
using UnityEngine;

namespace SelleMex.Data
{
	/// <summary>
	/// Protobuf identifies each member by its number, not its name, so a number must keep one
	/// meaning for stored data to read back correctly.
	/// </summary>
	[ProtoContract]
	public class SkillDefinition : IKeyValues, IReadableId
	{
		[ProtoMember(1)]
		public int Id;

		[ProtoMember(2)]
		public string Name;
	
		[ProtoMember(3)]
		public string Icon;
	
		[ProtoMember(4)]
		public ScalingNumber CastTime;

		[ProtoMember(5)]
		public ScalingNumber Cooldown;

		[ProtoMember(6)]
		public bool CanRunDuringCast;

		[ProtoMember(7)]
		public ScalingNumber ProjectileRange;

		[ProtoMember(8)]
		public ScalingNumber ProjectileRadius;

		[ProtoMember(9)]
		public ScalingNumber ProjectileSpeed;

		[ProtoMember(11)]
		public ScalingNumber EnergyCost;

		[ProtoMember(12)]
		public ScalingNumber ExplosionRadius;

		[ProtoMember(13)]
		public string Description;

		[ProtoMember(23)]
		public string ProjectileAsset;

		[ProtoMember(24)]
		public string ExplosionAsset;

		[ProtoMember(25)]
		public string Animation;

		[ProtoMember(27)]
		public bool HasCastShaderEffect;

		[ProtoMember(28)]
		public string AudioIntroSound;

		[ProtoMember(29)]
		public string AudioOutroSound;

		[ProtoMember(31)]
		public string OnCast;

		[ProtoMember(32)]
		public ScalingNumber ConeAngle;

		// values from inifile, not configurable from UI at this time
		public Dictionary<string, object> AdditionalValues;

		[ProtoMember(33)]
		public bool IsChannelingSkill;

		[ProtoMember(34)]
		public bool CanCastDuringChanneling;

		[ProtoMember(35)]
		public bool CanMoveDuringChanneling;

		[ProtoMember(36)]
		public string OnChannelingCleanup;

		[ProtoMember(37)]
		public string OnChannelingToggled;

		[ProtoMember(38)]
		public string OnChannelingDamage;

		[ProtoMember(39)]
		public string OnChannelingEffect;

		[ProtoMember(40)]
		public bool IsCooldownFreezedDuringChannel;

		[ProtoMember(41)]
		public string CastAsset;

		[ProtoMember(45)]
		public TargetPreviewType TargetPreview;

		[ProtoMember(46)]
		public ScalingNumber TargetPreviewAoeRadius;

		[ProtoMember(47)]
		public ScalingNumber TargetPreviewLineWidth;

		[ProtoMember(48)]
		public ScalingNumber TargetPreviewConeRadius;

		[ProtoMember(49)]
		public ScalingNumber TargetPreviewConeAngle;

		[ProtoMember(50)]
		public string IniFileId;

		/// <summary>
		/// ContainsTag and slot tag requirements compare these with exact, case-sensitive string
		/// equality.
		/// </summary>
		[ProtoMember(51, OverwriteList = true)]
		public List<string> Tags;

        [ProtoMember(52)]
        public SkillFamily Family;

        [ProtoMember(53)]
        public WeaponType FamilyWeapon;

        [ProtoMember(54)]
        public ArmorType FamilyArmor;

        [ProtoMember(55)]
        public int RequiredCharacterLevel;

        [ProtoMember(56)]
        public bool TargetPreviewIsAlwaysMaxRange;

        [ProtoMember(57)]
        public bool IsEasyInterruptible;

		[ProtoMember(58)]
		public string ShortDescription;

		[ProtoMember(59)]
		public ScalingNumber AfterCastSlowDown;

		[ProtoMember(60)]
		public ScalingNumber AfterCastSlowDownDuration;

		[ProtoMember(61)]
		public ScalingNumber TargetPreviewOrthoLength;

		[ProtoMember(62)]
		public ScalingNumber TargetPreviewOrthoWidth;

		[ProtoMember(63, OverwriteList = true)]
		public Dictionary<string, int> SkillpointIncreaseCosts;

		[ProtoMember(64)]
		public bool IsHidden;

		[ProtoMember(65)]
		public string OnRemoveEffect;

		/// <summary>
		/// Holds the serialized text forms of extra values, keyed like AdditionalValues. They are
		/// read when AdditionalValues has no entry for a key.
		/// </summary>
		[ProtoMember(66, OverwriteList=true)]
		public Dictionary<string, string> AdditionalValuesIniLiterals;

		/// <summary>
		/// Built once by ToKeyValues and never cleared, so later changes to fields or extra values
		/// do not show through it.
		/// </summary>
		private Dictionary<string,object> keyValuesCache;

		[ProtoMember(67)]
		public string OnCastStart;

		[ProtoMember(68)]
		public string OnCastInterrupt;

		[ProtoMember(69)]
		public string OnCastCancel;

		[ProtoMember(70)]
		public bool CanUseWhileDead;

		[ProtoMember(71)]
		public bool IsImuneAgainstGlobalCooldown;

		[ProtoMember(72)]
		public float CauseGlobalCooldown;

		[ProtoMember(73)]
		public bool IsImpossibleToForget;

		[ProtoMember(74)]
		public ScalingNumber TargetPreviewTrapezoidStartDist;

		[ProtoMember(75)]
		public ScalingNumber TargetPreviewTrapezoidLength;

		[ProtoMember(76)]
		public ScalingNumber TargetPreviewTrapezoidStartWidth;

		[ProtoMember(77)]
		public ScalingNumber TargetPreviewTrapezoidEndWidth;

		[ProtoMember(78)]
		public bool IsCancelingCasts;

		[ProtoMember(79)]
		public AiUseHintType AiUseHint;

		[ProtoMember(81)]
		public InputModeDefaultType InputModeDefault;

		[ProtoMember(82)]
		public string AchievesGoal;

		/// <summary>
		/// Creates the map on first use, overwrites an existing key, and returns this so calls can
		/// be chained. The value is not mirrored into the ini literals, so it is not carried
		/// through serialization.
		/// </summary>
		public SkillDefinition SetAdditionalValue<T>(string key, T val)
		{
			if (AdditionalValues == null) {
				AdditionalValues = new Dictionary<string, object>();
			}
			AdditionalValues[key] = val;
			return this;
		}

		public T GetAdditionalValue<T>(string key)
		{
			return GetAdditionalValue<T>(key, default(T));
		}

		/// <summary>
		/// Looks first in AdditionalValues, then parses the stored literal. The result is cast to
		/// T, so T must match the stored or guessed type; for example, a literal "2.5" is guessed
		/// as float. With neither entry present, defaultValue is returned.
		/// </summary>
		public T GetAdditionalValue<T>(string key, T defaultValue)
		{
			if (AdditionalValues != null && AdditionalValues.ContainsKey(key)) {
				return (T)AdditionalValues[key];
			} 
			if (AdditionalValuesIniLiterals != null && AdditionalValuesIniLiterals.ContainsKey(key)) {
				string iniLiteral = AdditionalValuesIniLiterals[key];
				return (T)StringUtil.ParseString(GuessIniLiteralType(iniLiteral), iniLiteral, true);
			}
			return defaultValue;
		}

		/// <summary>
		/// A null list or a null tag gives false instead of an exception.
		/// </summary>
		public bool ContainsTag(string tag)
		{
			if (Tags == null || tag == null) {
				return false;
			}
			return Tags.Contains(tag);
		}

		public override string ToString ()
		{
			return string.Format ("SkillDefinition[Id={0} Name={1} Icon={2} Cast={3} Cool={4} Desc={5} HasCastShaderEffect={6} OnCast={7}]"
				, Id
				, Name
				, Icon
				, CastTime
				, Cooldown
				, Description
				, HasCastShaderEffect
				, OnCast
			);
		}

		/// <summary>
		/// Starts from the helper's key-value map of this object and lets extra values overwrite
		/// equal keys. Ini literals are used only when AdditionalValues is null, as after
		/// deserialization, and null literals are skipped.
		/// </summary>
		public Dictionary<string, object> ToKeyValues()
		{
			if (keyValuesCache != null) {
				return keyValuesCache;
			}
			keyValuesCache = KeyValuesHelper.ToKeyValues (this);

			if (AdditionalValues != null) {
				foreach (var kvp in AdditionalValues) {
					keyValuesCache [kvp.Key] = kvp.Value;
				}
			} else if (AdditionalValuesIniLiterals != null) {
				foreach (var kvp in AdditionalValuesIniLiterals) {
					if (kvp.Value != null) {
						keyValuesCache [kvp.Key] = ParseIniLiteral(kvp.Value);
					}
				}
			}
			return keyValuesCache;
		}

		private object ParseIniLiteral(string s)
		{
			return StringUtil.ParseString (GuessIniLiteralType (s), s, true);
		}

		/// <summary>
		/// Prefers the ini id. Without one, the numeric id is used as text, so 42 becomes "42";
		/// FindByReadableId matches either form.
		/// </summary>
		public string ReadableId
		{
			get
			{
				if (IniFileId == null) {
					return "" + Id;
				}
				return IniFileId;
			}
		}

		// --------------------------------------------
		// Description Cache
		// --------------------------------------------
		private Dictionary<int, string> descriptionCache = new Dictionary<int, string>();
		/// <summary>
		/// Both caches are keyed by points spent alone. A later call with the same points but a
		/// different maximum returns the text built with the first maximum.
		/// </summary>
		private Dictionary<int, string> shortDescriptionCache = new Dictionary<int, string>();

		public string DescriptionWithReplacements(int skillPointsSpent, int maxSkillPointsSpent)
		{
			string r;
			if (descriptionCache.TryGetValue(skillPointsSpent, out r)) {
				return r;
			}

			// Translation happens before replacement, so placeholders must survive in the
			// translated text.
			r = ReplaceValues(Tr._(Description), skillPointsSpent, maxSkillPointsSpent);
			descriptionCache[skillPointsSpent] = r;
			return r;
		}

		public string ShortDescriptionWithReplacements(int skillPointsSpent, int maxSkillPointsSpent)
		{
			string r;
			if (shortDescriptionCache.TryGetValue(skillPointsSpent, out r)) {
				return r;
			}
			r = ReplaceValues(Tr._(ShortDescription), skillPointsSpent, maxSkillPointsSpent);
			shortDescriptionCache[skillPointsSpent] = r;
			return r;
		}

		/// <summary>
		/// Text without any # is returned unchanged. The points placeholders are replaced first.
		/// Then every non-null key whose "#key" appears is handled: for a ScalingNumber, #KEY_MIN#
		/// and #KEY_MAX# take its minimum and maximum, and #KEY# takes its value at the points
		/// spent. Float and double values are shortened with HumanReadableFloat, and anything else
		/// is formatted as is. Example: with points 3 and max 5,
		/// "#SKILL_POINTS#/#SKILL_POINTS_MAX#" becomes "3/5".
		/// </summary>
		private string ReplaceValues(string text, int skillPointsSpent, int maxSkillPointsSpent)
		{
			// onlly do the work if we have any # sign
			if (!text.Contains("#")) {
				return text;
			}

			var keyValues = ToKeyValues();
			// special case for current and max skillpoints
			string search = "#SKILL_POINTS#";
			if (text.Contains(search))
			{
				text = text.Replace(search, string.Format("{0}", skillPointsSpent));
			}
			search = "#SKILL_POINTS_MAX#";
			if (text.Contains(search)) {
				text = text.Replace(search, string.Format("{0}", maxSkillPointsSpent));
			}
			foreach(var kvp in keyValues) {
				string key = kvp.Key;
				object valObj = kvp.Value;
				if (valObj != null) {
					// only operate if the text contains the key
					if (text.Contains(string.Format("#{0}", key)))
					{
						Type valType = valObj.GetType();
						if (valType == typeof(ScalingNumber))
						{
							ScalingNumber val = valObj as ScalingNumber;
							string toSearch = string.Format("#{0}{1}#", key, "_MIN");
							if (text.Contains(toSearch))
							{
								text = text.Replace(string.Format("#{0}{1}#", key, "_MIN"), StringUtil.HumanReadableFloat(val.GetMin()));
							}
							toSearch = string.Format("#{0}#", key);
							if (text.Contains(toSearch))
							{
								text = text.Replace(string.Format("#{0}#", key), StringUtil.HumanReadableFloat(val.Get(skillPointsSpent)));
							}
							toSearch = string.Format("#{0}{1}#", key, "_MAX");
							if (text.Contains(toSearch))
							{
								text = text.Replace(string.Format("#{0}{1}#", key, "_MAX"), StringUtil.HumanReadableFloat(val.GetMax()));
							}
						} else {
							string toSearch = string.Format("#{0}#", key);
							if (text.Contains(toSearch)) {
								if (valType == typeof(float) || valType == typeof(double)) {
									text = text.Replace(toSearch, StringUtil.HumanReadableFloat(Convert.ToSingle(valObj)));
								} else {
									text = text.Replace(toSearch, string.Format("{0}", valObj));
								}
							}
						}
					}
				} 
			}
			return text;
		}

		/// <summary>
		/// Keeps the parsed object for current use and its literal for serialization. A null object
		/// records no literal, so after deserialization that key reads back as absent.
		/// </summary>
		public void SetAdditionalValueFromObjectAndIniLiteral(string key, object o, string iniLiteral) {
			if (AdditionalValues == null) {
				AdditionalValues = new Dictionary<string, object>();
			}
			AdditionalValues[key] = o;
			if (o != null) {
				if (AdditionalValuesIniLiterals == null) {
					AdditionalValuesIniLiterals = new Dictionary<string, string>();
				}
				AdditionalValuesIniLiterals[key] = iniLiteral;
			}
		}

		/// <summary>
		/// Tries bool, then float, then ScalingNumber, and falls back to string, so "true" becomes
		/// a bool and "2.5" a float. Float parsing follows the current culture.
		/// </summary>
		public static Type GuessIniLiteralType(string s)
		{
			bool boolVal = false;
			if (bool.TryParse(s, out boolVal)) {
				return typeof(bool);
			}
			float floatVal;
			if (float.TryParse(s, out floatVal)) {
				return typeof(float);
			}
			if (ScalingNumber.IsScalingNumber(s)) {
				return typeof(ScalingNumber);
			}
			return typeof(string);
		}

		public enum AiUseHintType {
			NONE = 0,
			DAMAGE = 1,
			SUPPORT = 2,
			HEAL = 3,
		}

		public enum InputModeDefaultType {
			DIRECT = 0,
			AIM_ON_HOLD = 1,
			AIM_ON_DOWN = 2,
		}

		/// <summary>
		/// Protobuf stores these numbers for TargetPreview, so existing values must keep their
		/// numbers.
		/// </summary>
		public enum TargetPreviewType {
			NONE = 0,
			LINE_WITH_AOE = 1,
			CONE = 2,
			LINE = 3,
			AOE = 4,
			ORTHO = 5,
			LINE_WITH_ORTHO = 6,
			SYMETRIC_TRAPEZOID = 7
		}
	}
}
