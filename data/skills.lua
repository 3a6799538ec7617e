-- skill functions, called by the skill system
function bite_on_cast(instance)
end
