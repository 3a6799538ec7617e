/*
 * Component for a trigger area backed by a Farseer physics Body, with serialized enter and leave
 * callback names, radius, initial position and skill instance id. The Body has no ProtoMember, so
 * Position reads through it and yields zero while it is null.
 */
using Artemis.Attributes;
using FarseerPhysics.Dynamics;
using ProtoBuf;
using SelleMex.Data.Core;
using Artemis;
using Microsoft.Xna.Framework;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACTrigger : ComponentSerializable
	{
		public Vec2 Position
		{
			get
			{
				if (this.Body == null)
				{
					return Vec2.Zero;
				}
				return new Vec2(this.Body.Position.X, this.Body.Position.Y);
			}
			set
			{
				// The setter needs Body to be assigned and converts the Vec2 into an XNA Vector2
				// for Farseer.
				this.Body.Position = new Vector2(value.X, value.Y);
			}
		}

		public override string ToString()
		{
			// Arguments go in as an array and are placed by index, so {2} is InitialPosition, {3}
			// is Radius and {0}/{1} are the enter and leave callbacks.
			return string.Format("ACTrigger[pos={2} radius={3} callback={0}/{1}]", new object[]
			{
				this.CallbackEnter,
				this.CallbackLeave,
				this.InitialPosition,
				this.Radius
			});
		}

		[ProtoMember(1)]
		public string CallbackEnter;

		[ProtoMember(2)]
		public float Radius;

		[ProtoMember(3)]
		public Vec2 InitialPosition;

		[ProtoMember(4)]
		public string CallbackLeave;

		public Body Body;

		[ProtoMember(5)]
		public int SkillInstanceId;
	}
