/*
 * Builds a Progression of limits for each level from a CSV whose rows are keyed by a Key column
 * and whose level columns are named 1, 2, 3 and so on. The xp-needed row decides how many levels
 * exist, and every other row is read using the same column names.
 */
using System.Collections.Generic;
using System.Linq;
using ESM;

namespace SelleMex.Data.Item
{
    public static class ProgressionParser
    {

		public static Progression ParseCsv(string csv) {
			var progression = new Progression ();
			progression.MinLevel = 1;
			progression.MaxLevel = 0;
			var list = new List<Progression.PerLevel> ();
			var reader = new CsvReader ();
			// Rows end at a newline and fields split on semicolons, with a double quote as the
			// quote character.
			reader.Load ('\n', ';', '"', csv);
			var rows = reader.EnumDataRows().ToList();
			// First throws InvalidOperationException when a key row is missing, so all eight rows
			// are required.
			var xpNeededRow = rows.Where (it => it.GetString ("Key") == "xp-needed").First ();
			var bindPointsRow = rows.Where (it => it.GetString ("Key") == "bind-points").First ();
			var knownSkillsCapRow = rows.Where (it => it.GetString ("Key") == "known-skills-cap").First ();
			var totalSkillPointsRow = rows.Where (it => it.GetString ("Key") == "total-skill-points").First ();
			var perSkillPointsRow = rows.Where (it => it.GetString ("Key") == "per-skill-points").First ();
			var activeSlotsRow = rows.Where (it => it.GetString ("Key") == "active-slots").First ();
			var maxWeaponSlotRow = rows.Where (it => it.GetString ("Key") == "weapon-slots").First ();
			var maxArmorSlotRow = rows.Where (it => it.GetString ("Key") == "armor-slots").First ();
			int i = 1;
			// Counts consecutive level columns from "1": columns 1, 2 and 3 give MaxLevel 3, and a
			// gap stops the count. With no "1" column, MaxLevel stays 0 and PerLevels is empty.
			while (xpNeededRow.HasColumn(i.ToString())) {
				progression.MaxLevel = i;
				i = i + 1;
			}
			for (i = progression.MinLevel; i <= progression.MaxLevel; i++) {
				string key = i.ToString();
				Progression.PerLevel plev = new Progression.PerLevel();
				// A missing xp value defaults to 0, while the other rows use GetInt with no
				// default.
				plev.XpNeeded = xpNeededRow.GetFloat(key, 0f);
				plev.BindPoints = bindPointsRow.GetInt(key);
				plev.Level = i;
				plev.MaxNumberOfKnownSkills = knownSkillsCapRow.GetInt(key);
				plev.MaxTotalSkillPoints = totalSkillPointsRow.GetInt(key);
				plev.MaxPerSkillPoints = perSkillPointsRow.GetInt(key);
				plev.MaxActiveSkillSlots = activeSlotsRow.GetInt(key);
				plev.MaxActiveWeaponSkillSlots = maxWeaponSlotRow.GetInt(key);
				plev.MaxActiveArmorSkillSlots = maxArmorSlotRow.GetInt(key);
				list.Add(plev);
			}
			progression.PerLevels = list.ToArray();
			return progression;
		}
    }
}
