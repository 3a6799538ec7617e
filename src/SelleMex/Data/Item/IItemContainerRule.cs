using System;
using System.Linq;
using Artemis;
using SelleMex.Game;

namespace SelleMex.Data.Item
{
    /// <summary>
    ///     Implement a rule to control if someone can add items to an inventory. Implements should be instances.
    /// </summary>
    public interface IItemContainerRule
    {
        /// <summary>
        ///     The entity can open the container
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="container"></param>
        bool CanEntityOpen(WorldRuntime world, Entity entity,  ItemContainer container);

        /// <summary>
        ///     The entity can take out the item from the container
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="item"></param>
        /// <param name="container"></param>
        /// <param name="errorMessage">stays null if it can take the item. else some error message.</param>
        bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container,
            ref string errorMessage);

        /// <summary>
        ///     The entity can put in the item
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="item"></param>
        /// <param name="container"></param>
        /// <param name="errorMessage">stays null if it can take the item. else some error message.</param>
        bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage);

        /// <summary>
        ///     The entity with open item container can use items (skill-banking, crafting, equipment-usage, ...)
        /// </summary>
        /// <param name="entity"></param>
        bool CanEntityUseItems(WorldRuntime world, Entity entity, ItemContainer container);

        /// <summary>
        ///     Checks whether the container can hold the items.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="container"></param>
        /// <param name="errorMessage">stays null if it can take the item. else some error message.</param>
        /// <returns></returns>
        bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage);

        /// <summary>
        ///     With this call the initial values should be set
        /// </summary>
        /// <param name="text">semicolon seperated string in the form of "NAME=VALUE"</param>
        void Init(String text);
    }

    /// <summary>
    /// No explicit values, so members number from 0 in order; add new ones at the end if the
    /// numbers are stored or sent.
    /// </summary>
    public enum ItemContainerType
    {
        INVENTORY,
        EQUIPMENT,
        OTHER,
        TRAINER, //hack
        CONSTRUCTION,
        SIEGE_TENT, //hack
        SECRET_STASH, //hack
        DIALOG //hack
    }
}
