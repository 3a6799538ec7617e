/*
 * Expands an entity's info text by replacing %ID% and %UID% with its Id and UniqueId; missing or
 * empty text yields null.
 */
using System;
using Artemis;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Game.Skills;
using log4net;
using UnityEngine;

namespace SelleMex.Game.Helpers
{
	public static class InfoTextHelper
	{
		public static string RenderInfoText(Artemis.Entity entity, ACInfoText inf)
		{
			if (inf == null || string.IsNullOrEmpty(inf.Text))
				return null;
						
			return inf.Text.Replace("%ID%", entity.Id.ToString()).Replace("%UID%", entity.UniqueId.ToString());
		}
	}
}
