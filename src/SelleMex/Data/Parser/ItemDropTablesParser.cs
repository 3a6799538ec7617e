/*
 * Builds ItemDropTables from semicolon-separated text, grouping weighted entries under each row's
 * table id. A row needs a non-empty id and a positive weight. A blank item column adds a weighted
 * empty entry. Otherwise the item's readable id is looked up in itemDefs, and its numeric Id is
 * stored with the amount. Unresolved items are logged and skipped, and rows that throw are logged
 * without stopping the loop.
 */
using ESM;
using log4net;
using System;
using SelleMex.Data.Item;
using SelleMex.Data.Parser;
using UnityEngine;

namespace SelleMex.Data.Parser
{
    public static class ItemDropTablesParser
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ItemDropTablesParser));

        public static ItemDropTables ParseCsv(string csv, ItemDefinitions itemDefs)
        {
            var r = new ItemDropTables();

            var reader = new CsvReader();
            reader.Load('\n', ';', '"', csv);
            // read table
            // id;item;amount;weight
            foreach (var row in reader.EnumDataRows())
            {
                try
                {
                    // read data
                    var id = row.GetString("Id");
                    var itemReadableId = row.GetString("Item");
                    var amount = row.GetInt("Amount");
                    var weight = row.GetInt("Weight");
                    // A weight of 0 or less drops the row without logging; amount is not checked
                    // here, so zero or negative amounts pass through.
                    if (!string.IsNullOrEmpty(id) && weight > 0)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("id={0} item={1} amount={2} weight={3}", id, itemReadableId, amount, weight);
                        }
                        // A blank item column still records an entry with its weight, but the
                        // entry carries no item.
                        if (string.IsNullOrEmpty(itemReadableId))
                        {
                            r.GetOrCreateTable(id).AddEmpty(weight);
                        }
                        else
                        {
                            // Rows name items by readable id but are stored by definition Id, so
                            // itemDefs must already hold every item the table refers to.
                            var itemDef = itemDefs.FindByReadableId(itemReadableId);
                            if (itemDef != null)
                            {
                                r.GetOrCreateTable(id).AddItem(weight, itemDef.Id, amount);
                            }
                            else
                            {
                                if (log.IsErrorEnabled)
                                {
                                    log.ErrorFormat("can't find item definition for {0}", itemReadableId);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (log.IsErrorEnabled)
                    {
                        log.ErrorFormat("failed to parse drop tables row: {0} / {1}", e.Message, row);
                    }
                    // The row is abandoned and the loop moves on to the next row, so the table
                    // returned may be partial.
                    continue;
                }
            }

            return r;
        }

    }
}
