/*
 * Draws debug gizmos in the draw loop for entities with a physics body. Each body gets a sphere
 * tinted by the entity's color, and keyboard-controlled characters also get a look-at line and
 * three status bars above the body.
 */
using SelleMex.Game.Helpers;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Draw, ExecutionType = ExecutionType.Synchronous, Layer = 0)]
public class ASRender : EntityProcessingSystem {
    private static readonly ILog log = LogManager.GetLogger(typeof(ASRender));

    public ASRender() : base(Aspect.One(typeof(ACFarseer))) {

    }

    public override void LoadContent() {
        log.Debug("RENDER");
    }

    public override void Process(Entity entity) {
        var col = entity.GetComponent<ACColor>();
        // Entities without ACColor are drawn white.
        if (col != null) {
            UnityEngine.Gizmos.color = col.Color.ToColor();
        }
        else {
            UnityEngine.Gizmos.color = UnityEngine.Color.white;
        }

        float radius = 0.0f;
        var far = entity.GetComponent<ACFarseer>();
        if (far != null && far.Body != null) {
            UnityEngine.Gizmos.DrawSphere(new UnityEngine.Vector3(far.Body.Position.X, far.Body.Position.Y, 0), far.Radius);
            radius = far.Radius;
        }

        var cha = entity.GetComponent<ACCharacter>();
        if (cha != null && far != null && far.Body != null && entity.HasComponent<ACKeyboardControlled>()) {
            var charPos = new UnityEngine.Vector3(far.Body.Position.X, far.Body.Position.Y, 0);
            UnityEngine.Gizmos.DrawLine(charPos, cha.LookAt.ToVector3());

            // The health and energy ratios scale the bar lengths; the third bar is always full
            // because its ratio is fixed at 1.
            var healthGotY = cha.HealthCurrent / cha.HealthMax;
            var spGotY = cha.EnergyCurrent / cha.EnergyMax;
            var cdEndTimeVsNowGotY = 1.0f;
            var healthEnergyOff = new UnityEngine.Vector3(0, 0.1f, 0);
            // Bars start at the body's upper-left corner, span 2 * radius at a full ratio, and
            // stack 0.1 apart. With radius 0.5 and half health, the red bar runs from x - 0.5 to x
            // at y + 0.6.
            var healthPos = charPos + new UnityEngine.Vector3(-1, 1, 0) * radius;
            var healthLen = new UnityEngine.Vector3(1, 0, 0) * 2f * radius;
            UnityEngine.Gizmos.color = UnityEngine.Color.red;
            UnityEngine.Gizmos.DrawLine(healthPos + healthEnergyOff * 1, healthPos + healthLen * healthGotY + healthEnergyOff * 1);
            UnityEngine.Gizmos.color = UnityEngine.Color.blue;
            UnityEngine.Gizmos.DrawLine(healthPos + healthEnergyOff * 2, healthPos + healthLen * spGotY + healthEnergyOff * 2);
            UnityEngine.Gizmos.color = UnityEngine.Color.yellow;
            UnityEngine.Gizmos.DrawLine(healthPos + healthEnergyOff * 3, healthPos + healthLen * cdEndTimeVsNowGotY + healthEnergyOff * 3);
        }
    }
}
