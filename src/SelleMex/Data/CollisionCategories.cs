/*
 * Defines Farseer Physics collision categories as single-bit values plus combined masks, and
 * resolves them by name. Parse compares against field names and covers every field except the
 * three MaskStaticGrid ones. Because static initializers run in declaration order, each composite
 * must follow the fields it combines, or it would read them as 0.
 */
using FarseerPhysics.Dynamics;

namespace SelleMex.Data
{
	public static class CollisionCategories
	{
		/// <summary>
		/// Names must match the field names exactly; unknown, differently cased or null input
		/// reaches default and throws a plain Exception.
		/// </summary>
		public static Category Parse(string s)
		{
			switch(s)
			{
				case "StaticsLow":
					return StaticsLow;
				case "StaticsHigh":
					return StaticsHigh;
				case "Projectiles":
					return Projectiles;
				case "Characters":
					return Characters;
				case "CharactersHitbox":
					return CharactersHitbox;
				case "Trigger":
					return Trigger;
				case "None":
					return None;
				case "StaticsAll":
					return StaticsAll;
				case "CharacterCategory":
					return CharacterCategory;
				case "CharacterCollidesWithHard":
					return CharacterCollidesWithHard;
				case "CharacterCollidesWithSoft":
					return CharacterCollidesWithSoft;
				case "CharactersHitboxCategory":
					return CharactersHitboxCategory;
				case "CharactersHitboxCollidesWith":
					return CharactersHitboxCollidesWith;
				case "ProjectileCategory":
					return ProjectileCategory;
				case "ProjectileCollidesWith":
					return ProjectileCollidesWith;
				case "TriggerCategory":
					return TriggerCategory;
				case "TriggerCollidesWith":
					return TriggerCollidesWith;
				case "StaticsLowCollidesWith":
					return StaticsLowCollidesWith;
				case "StaticsHighCollidesWith":
					return StaticsHighCollidesWith;
				case "FlatCategory":
					return FlatCategory;
				case "FlatCollidesWith":
					return FlatCollidesWith;
				case "ProjectileCollidesWithWithoutHitboxes":
					return ProjectileCollidesWithWithoutHitboxes;
				case "ProjectileCollidesWithWithoutCharacters":
					return ProjectileCollidesWithWithoutCharacters;
				case "AdminNoCollision":
					return AdminNoCollision;
                case "ProjectileBlocker":
                    return ProjectileBlocker;
				default:
					throw new System.Exception(string.Format("failed to parse InitialCollisionCategory: {0}", s));
			}
		}

		/// <summary>
		/// Eight distinct single bits; a new group needs the next unused power of two, 256, or it
		/// would overlap an existing group.
		/// </summary>
		public static readonly Category StaticsLow = (Category)(1);

		public static readonly Category StaticsHigh = (Category)(2);

		public static readonly Category Projectiles = (Category)(4);

		public static readonly Category Characters = (Category)(8);

		public static readonly Category CharactersHitbox = (Category)(16);

		public static readonly Category Trigger = (Category)(32);

		public static readonly Category AdminNoCollision = (Category)(64);

        public static readonly Category ProjectileBlocker = (Category)(128);


		/// <summary>
		/// Zero masks: None, MaskStaticGridEmpty, FlatCategory and FlatCollidesWith all equal 0,
		/// matching no group.
		/// </summary>
		public static readonly Category MaskStaticGridEmpty = (Category)(0);

		public static readonly Category MaskStaticGridLow = StaticsLow;

		/// <summary>
		/// 1 | 2 | 128 = 131: the high mask also includes ProjectileBlocker, while the low mask is
		/// just StaticsLow.
		/// </summary>
		public static readonly Category MaskStaticGridHigh = (StaticsLow | StaticsHigh | ProjectileBlocker);

		public static readonly Category None = (Category)(0);

		public static readonly Category StaticsAll = (StaticsLow | StaticsHigh);

		/// <summary>
		/// Characters carry both the body and hitbox bits, 8 | 16 = 24; the soft collides-with set
		/// adds Trigger, 1 | 2 | 4 | 32 = 39.
		/// </summary>
		public static readonly Category CharacterCategory = (Characters | CharactersHitbox);
		public static readonly Category CharacterCollidesWithHard = (StaticsAll | Projectiles);
		public static readonly Category CharacterCollidesWithSoft = (CharacterCollidesWithHard | Trigger);

		public static readonly Category CharactersHitboxCategory = (CharactersHitbox);
		/// <summary>
		/// Hitboxes list only Projectiles as something to collide with.
		/// </summary>
		public static readonly Category CharactersHitboxCollidesWith = (Projectiles);

		public static readonly Category ProjectileCategory = (Projectiles);
		/// <summary>
		/// 8 | 16 | 2 | 128 = 154; the two variants below drop the hitbox bit (138) and then the
		/// character bits (130), keeping high statics and blockers in both.
		/// </summary>
		public static readonly Category ProjectileCollidesWith = (Characters | CharactersHitbox | StaticsHigh | ProjectileBlocker);
        public static readonly Category ProjectileCollidesWithWithoutHitboxes = (Characters | StaticsHigh | ProjectileBlocker);
        public static readonly Category ProjectileCollidesWithWithoutCharacters = (StaticsHigh | ProjectileBlocker);

		public static readonly Category TriggerCategory = (Trigger);
		/// <summary>
		/// Triggers list only the Characters bit, not CharactersHitbox.
		/// </summary>
		public static readonly Category TriggerCollidesWith = (Characters);

		public static readonly Category StaticsLowCollidesWith = (Characters | StaticsAll);
		/// <summary>
		/// High statics add Projectiles to the low statics' 8 | 1 | 2 = 11, giving 15.
		/// </summary>
		public static readonly Category StaticsHighCollidesWith = (Characters | StaticsAll | Projectiles);

		public static readonly Category FlatCategory = (None);
		public static readonly Category FlatCollidesWith = (None);
	}
}
