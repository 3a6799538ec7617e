-- item functions (context-menu commands), called with the acting entity, the holder, the
-- container, the item, its stacks, the item's id and the command parameter
function water_drink(actor, holder, container, item, stacks, id, param)
    Say(actor, 'drinks ' .. id)
end
