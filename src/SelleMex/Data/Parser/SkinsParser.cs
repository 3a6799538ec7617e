/*
 * Builds a Skins table from CSV text that uses newlines between rows, semicolons between fields
 * and double quotes around values. For each data row it reads the context, asset, skin and feature
 * columns by name and passes them to SetSkin.
 */
using System;
using SelleMex.Data.Core;
using log4net;
using UnityEngine;
using ESM;

namespace SelleMex.Data.Parser {
    public static class SkinsParser {
        private static readonly ILog log = LogManager.GetLogger (typeof(SkinsParser));

        public static Skins ParseCsv (string csv) {
            var result = new Skins ();
            var file = new CsvReader ();
            file.Load ('\n', ';', '"', csv);
            foreach (var parts in file.EnumDataRows()) {
                try {
                    var feature = parts.GetString ("feature");
                    // An empty feature is passed on as null.
                    if (String.IsNullOrEmpty (feature)) {
                        feature = null;
                    }
                    var context = parts.GetString ("context");
                    var asset = parts.GetString ("asset");
                    var skin = parts.GetString ("skin");
                    if (log.IsDebugEnabled) {
                        log.DebugFormat ("context={0} asset={1} skin={2} feature={3}", context, asset, skin, feature);
                    }
                    result.SetSkin (context, asset, skin, feature);
                } catch (Exception e) {
                    if (log.IsErrorEnabled) {
                        log.ErrorFormat ("failed to parse skin row: {0} / {1}", e.Message, parts.ToString());
                    }
                }
            }
            return result;
        }
    }
}
