/*
 * Turns a semicolon-separated table into an ItemDropAreas collection, with one named table per
 * area. Each data row from CsvReader is read for its area, drop name and amount. A row with an
 * area and a positive amount adds that drop and amount to the area's table. A row that throws is
 * logged and skipped, so one bad row does not stop the parse.
 */
using ESM;
using log4net;
using System;
using SelleMex.Data.Item;
using SelleMex.Data.Parser;
using UnityEngine;

namespace SelleMex.Data.Parser
{
    public static class DropAreaTableParser
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DropAreaTableParser));

        public static ItemDropAreas ParseCsv(string csv, ItemDefinitions itemDefs)
        {
            var r = new ItemDropAreas();

            var reader = new CsvReader();
            // Rows are split on newlines and fields on semicolons, with double quotes as the quote
            // character.
            reader.Load('\n', ';', '"', csv);
            // read table
            // id;level;area;dropomat;amount
            foreach (var row in reader.EnumDataRows())
            {
                try
                {
                    // read data
                    var area = row.GetString("Area");
                    var drop = row.GetString("DropOMat");
                    var amount = row.GetInt("Amount");
                    // A row with an empty area, or an amount of zero or less, is dropped without
                    // logging; for example, amount 0 adds nothing.
                    if (!string.IsNullOrEmpty(area) && amount > 0)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("area={0} drop={1} amount={2}", area, drop, amount);
                        }
                        // add drops to tables
                        r.GetOrCreateTable(area).Add(drop, amount);
                        
                    }
                }
                catch (Exception e)
                {
                    if (log.IsErrorEnabled)
                    {
                        log.ErrorFormat("failed to parse drop tables row: {0} / {1}", e.Message, row);
                    }
                    continue;
                }
            }

            return r;
        }
    }
}
