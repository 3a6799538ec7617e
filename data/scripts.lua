-- entity script functions (ACScript callbacks), called with the scripted entity first
function well_on_interaction(e, who)
    Say(e, 'the water is cool')
end
