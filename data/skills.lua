-- skill functions, called by the skill system with the target position and target entity
function bite_on_cast(pos)
    for _, hit in ipairs(QueryEntitySphere(pos, skill.Range)) do
        if hit[1] ~= caster then Damage(hit[1], 20) end
    end
end
