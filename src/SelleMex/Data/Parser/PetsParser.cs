/*
 * Reads a semicolon-separated table with asset and feature columns into a Pets list, one
 * PetFeature per data row in file order. Rows are not filtered; a row that throws while being read
 * is logged and left out.
 */
using System;
using ESM;
using log4net;

namespace SelleMex.Data.Parser
{
	public static class PetsParser
    {
		private static readonly ILog log = LogManager.GetLogger(typeof(PetsParser));

        public static Pets ParseCsv(string csv)
        {
            var r = new Pets
            {
                List = new System.Collections.Generic.List<Pets.PetFeature>()
            };

            var reader = new CsvReader();
            reader.Load('\n', ';', '"', csv);
            // read table
            // asset;feature
            foreach (var row in reader.EnumDataRows())
            {
                try
                {
                    var feature = row.GetString("feature");
                    // An empty feature cell is stored as null, so consumers can test for null
                    // rather than for an empty string.
                    if (string.IsNullOrEmpty(feature))
                    {
                        feature = null;
                    }

                    // Unlike the feature, the asset is stored exactly as read, even when empty.
                    var asset = row.GetString("asset");
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("asset={0} feature={1}", asset, feature);
                    }
                    r.List.Add(new Pets.PetFeature
                    {
                        Asset = asset,
                        Feature = feature,
                    });
                }
                catch (Exception e)
                {
                    if (log.IsErrorEnabled)
                    {
                        log.ErrorFormat("failed to parse pets row: {0} / {1}", e.Message, row);
                    }
                    continue;
                }
            }

            return r;
        }

	}
}
