using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using IniParser.Model;
using IniParser.Parser;
using log4net;
using PrilaRia.Common;
using SelleMex.Data.Item;
using SelleMex.Game.Helpers;

namespace SelleMex.Data
{
	/// <summary>
	/// Fills settings and definitions from INI text: a key names a public field and its value is
	/// parsed into the field's type (StringUtil.ParseString; a dictionary as "key=value, key=value").
	/// A value that does not parse throws a FormatException naming the section and key.
	/// </summary>
	public static class IniLoader
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(IniLoader));

		public static IniData Parse(string ini)
		{
			return new IniDataParser().Parse(ini);
		}

		/// <summary>
		/// Sets the public field named key on target; false when there is no such field.
		/// </summary>
		public static bool SetField(object target, string section, string key, string literal)
		{
			FieldInfo field = target.GetType().GetField(key, BindingFlags.Public | BindingFlags.Instance);
			if (field == null)
			{
				return false;
			}
			field.SetValue(target, ParseValue(field.FieldType, section, key, literal));
			return true;
		}

		private static object ParseValue(Type type, string section, string key, string literal)
		{
			try
			{
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
				{
					// "key=value, key=value"
					var dictionary = (IDictionary)Activator.CreateInstance(type);
					Type[] types = type.GetGenericArguments();
					foreach (string pair in StringUtil.CannonicalSplit(literal))
					{
						string[] parts = pair.Split(new[] { '=' }, 2);
						dictionary[StringUtil.ParseString(types[0], parts[0].Trim(), true)] = StringUtil.ParseString(types[1], parts[1].Trim(), true);
					}
					return dictionary;
				}
				return StringUtil.ParseString(type, literal, true);
			}
			catch (Exception e)
			{
				throw new FormatException(string.Format("[{0}] {1} = {2}: {3}", section, key, literal, e.Message), e);
			}
		}

		/// <summary>
		/// Balancing from its [Ini] keys (the attribute's path, else the field's name), looked up in
		/// every section; a key the file lacks keeps the field's default.
		/// </summary>
		public static Balancing LoadBalancing(string ini)
		{
			var balancing = new Balancing();
			var keys = new Dictionary<string, KeyValuePair<string, string>>();
			foreach (var section in Parse(ini).Sections)
			{
				foreach (var key in section.Keys)
				{
					keys[key.KeyName] = new KeyValuePair<string, string>(section.SectionName, key.Value);
				}
			}
			foreach (var field in typeof(Balancing).GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				var attribute = field.GetCustomAttribute<IniAttribute>();
				if (attribute == null)
				{
					continue;
				}
				string name = attribute.Path ?? field.Name;
				KeyValuePair<string, string> value;
				if (keys.TryGetValue(name, out value))
				{
					field.SetValue(balancing, ParseValue(field.FieldType, value.Key, name, value.Value));
					keys.Remove(name);
				}
			}
			foreach (var unknown in keys)
			{
				log.WarnFormat("balancing: unknown key [{0}] {1}", unknown.Value.Key, unknown.Key);
			}
			return balancing;
		}

		/// <summary>
		/// One skill a section, its name the IniFileId; keys that are no field of SkillDefinition
		/// become additional values of the type their literal shows.
		/// </summary>
		public static SkillDefinitions LoadSkillDefinitions(string ini)
		{
			var definitions = new List<SkillDefinition>();
			foreach (var section in Parse(ini).Sections)
			{
				var def = new SkillDefinition { IniFileId = section.SectionName };
				foreach (var key in section.Keys)
				{
					if (!SetField(def, section.SectionName, key.KeyName, key.Value))
					{
						def.SetAdditionalValueFromObjectAndIniLiteral(key.KeyName,
							ParseValue(SkillDefinition.GuessIniLiteralType(key.Value), section.SectionName, key.KeyName, key.Value), key.Value);
					}
				}
				definitions.Add(def);
			}
			return new SkillDefinitions { Definitions = definitions.ToArray() };
		}

		/// <summary>
		/// One item definition a section, its name the IniFileId; a key that is no field of
		/// ItemDefinition is an error.
		/// </summary>
		public static ItemDefinitions LoadItemDefinitions(string ini)
		{
			var definitions = new List<ItemDefinition>();
			foreach (var section in Parse(ini).Sections)
			{
				var def = new ItemDefinition { IniFileId = section.SectionName };
				foreach (var key in section.Keys)
				{
					if (!SetField(def, section.SectionName, key.KeyName, key.Value))
					{
						throw new FormatException(string.Format("[{0}] {1}: ItemDefinition has no such field", section.SectionName, key.KeyName));
					}
				}
				definitions.Add(def);
			}
			return new ItemDefinitions { Definitions = definitions.ToArray() };
		}

		/// <summary>
		/// One rule set a section, its name the set's name; each key names a rule class of
		/// SelleMex.Data.Item and its value is handed to the rule's Init. A set allows only what all
		/// of its rules allow.
		/// </summary>
		public static ItemContainerRuleSets LoadItemContainerRuleSets(string ini)
		{
			var ruleSets = new ItemContainerRuleSets(new ItemContainerRuleFixed(false));
			foreach (var section in Parse(ini).Sections)
			{
				var ruleSet = new ItemContainerRuleAllTrue();
				foreach (var key in section.Keys)
				{
					Type type = Type.GetType("SelleMex.Data.Item." + key.KeyName + ",SelleMex");
					if (type == null || !typeof(IItemContainerRule).IsAssignableFrom(type))
					{
						throw new FormatException(string.Format("[{0}] {1}: no such container rule", section.SectionName, key.KeyName));
					}
					var rule = (IItemContainerRule)Activator.CreateInstance(type);
					rule.Init(key.Value);
					ruleSet.AddRule(rule);
				}
				ruleSets.Set(section.SectionName, ruleSet);
			}
			return ruleSets;
		}
	}
}
