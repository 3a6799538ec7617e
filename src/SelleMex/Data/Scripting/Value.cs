/*
 * Implements the script value model. A base Value carries a Type tag and conversions that return
 * neutral defaults, and there is one subclass each for integers, floats, strings, booleans, entity
 * references and tables. Static factories set the subclass and its matching Type together, and
 * IsEqual depends on that pairing. IsEqual compares by converting the right operand to the left
 * operand's type. Tables hold parallel Values and Keys arrays and support either 1-based
 * positional lookup or key lookup; FindByPath walks dotted names through nested tables.
 */
using System;
using System.Linq;
using Artemis;
using ProtoBuf;
using SelleMex.Data.Scripting;
using System.Globalization;

namespace SelleMex.Data.Scripting {
    /// <summary>
    /// Tags 100 to 105 select the subclass when deserializing and must stay unchanged for stored
    /// data to read back.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(100, typeof(ValueInteger))]
    [ProtoInclude(101, typeof(ValueFloat))]
    [ProtoInclude(102, typeof(ValueString))]
    [ProtoInclude(103, typeof(ValueBoolean))]
    [ProtoInclude(104, typeof(ValueEntity))]
    [ProtoInclude(105, typeof(ValueTable))]
    public class Value {
        /// <summary>
        /// Type is serialized apart from the subclass. IsEqual switches on Type and casts, so a
        /// Type that does not match the concrete class makes that cast throw.
        /// </summary>
        [ProtoMember(1)]
        public ValueType Type;

        /// <summary>
        /// Returns a floating point representation of this value
        /// </summary>
        public virtual float AsFloat() {
            // The base conversions return 0, null or false; ValueEntity and ValueTable do not
            // override the scalar conversions, so they return these defaults.
            return 0;
        }

        /// <summary>
        /// Returns an integer representation of this value
        /// </summary>
        public virtual int AsInteger() {
            return 0;
        }

        /// <summary>
        /// Returns a string representation of this value
        /// </summary>
        public virtual string AsString() {
            return null;
        }

        /// <summary>
        /// Returns a boolean representation of this value
        /// </summary>
        public virtual bool AsBoolean() {
            return false;
        }

        /// <summary>
        /// Returns an entity representation of this value
        /// </summary>
        public virtual Entity AsEntity(EntityWorld world) {
            return null;
        }

        public virtual UKTuple<Value[], Value[]> AsTable() {
            return default(UKTuple<Value[], Value[]>);
        }

        /// <summary>
        /// Table constructor with explicit keys
        /// </summary>
        public static Value Table(Value[] values, Value[] keys) {
            // Keys and Values pair by index; FindByKey uses the keys only when Keys is at least as
            // long as Values.
            return new ValueTable() {
                Values = values,
                Keys = keys,
                Type = ValueType.TABLE
            };
        }

        /// <summary>
        /// Table constructor with implicit keys
        /// </summary>
        public static Value Table(Value[] values) {
            // Keys stays null here, so FindByKey treats the table as a 1-based array.
            return new ValueTable() {
                Values = values,
                Type = ValueType.TABLE
            };
        }

        /// <summary>
        /// Float constructor
        /// </summary>
        public static Value Float(float v) {
            return new ValueFloat() {
                Value = v,
                Type = ValueType.FLOAT
            };
        }

        /// <summary>
        /// Integer constructor
        /// </summary>
        public static Value Int(int v) {
            return new ValueInteger() {
                Value = v,
                Type = ValueType.INTEGER
            };
        }

        /// <summary>
        /// String constructor
        /// </summary>
        public static Value String(string v) {
            return new ValueString() {
                Value = v,
                Type = ValueType.STRING
            };
        }

        /// <summary>
        /// Boolean constructor
        /// </summary>
        public static Value Boolean(bool v) {
            return new ValueBoolean() {
                Value = v,
                Type = ValueType.BOOLEAN
            };
        }

        /// <summary>
        /// Entity constructor
        /// </summary>
        public static Value Entity(Entity e) {
            // Only the entity's UniqueId is stored, and a null entity becomes id 0; AsEntity later
            // looks the id up in a world.
            return new ValueEntity() {
                ValueEntityUniqueId = e != null ? e.UniqueId : 0,
                Type = ValueType.ENTITY
            };
        }

        public override string ToString() {
            // Every subclass overrides ToString, so this applies only to plain Value instances,
            // whose AsString returns null.
            return AsString();
        }

        /// <summary>
        /// Returns whether two values should be considered equal (uses type conversion).
        /// </summary>
        public static bool IsEqual(Value a, Value b) {
            // easy case - referential equality
            if (a == b) {
                return true;
            }

            // handle null values
            if (a == null && b == null) {
                return true;
            }
            if (a == null && b != null) {
                return false;
            }
            if (a != null && b == null) {
                return false;
            }

            // compare actual values
            switch (a.Type) {
                // The left operand's type decides the conversion, so the result can depend on
                // order. Int(1) against Float(1.5) converts 1.5 to 1 and is equal, while
                // Float(1.5) against Int(1) compares 1.5 with 1 and is not.
                case ValueType.BOOLEAN:
                    var boola = (ValueBoolean)a;
                    return boola.Value == b.AsBoolean();
                case ValueType.ENTITY:
                    var ea = a as ValueEntity;
                    var eb = b as ValueEntity;
                    // Uses as rather than casts, so an entity compared with a non-entity gives
                    // false instead of converting.
                    return (ea == null && eb == null) || (ea != null && eb != null && ea.ValueEntityUniqueId == eb.ValueEntityUniqueId);
                case ValueType.FLOAT:
                    var floata = (ValueFloat)a;
                    return floata.Value == b.AsFloat();
                case ValueType.INTEGER:
                    var inta = (ValueInteger)a;
                    return inta.Value == b.AsInteger();
                case ValueType.STRING:
                    var stra = (ValueString)a;
                    return stra.Value == b.AsString();
                // Only the same instance is equal, and that case already returned true at the top,
                // so distinct tables with equal contents compare unequal.
                case ValueType.TABLE:
                    // for now, referential equality for tables!
                    return a == b;
            }
            // Any other Type value compares unequal.
            return false;
        }

        /// <summary>
        ///  Generates a value instance from any string value
        /// </summary>
        public static Value FromAnyString(string val) {
            // Tries boolean, then integer, then float, and finally falls back to string. This
            // order settles ambiguous input: "True" gives Boolean, "42" gives Int, "4.5" gives
            // Float and "abc" gives String.
            var r = false;
            if (bool.TryParse(val, out r)) {
                return Value.Boolean(r);
            }
            int i = 0;
            // The integer parse uses the current culture, while the float parse below is
            // invariant. Numbers outside the int range fall through to the float parse, so
            // "3000000000" becomes a Float.
            if (int.TryParse(val, out i)) {
                return Value.Int(i);
            }
            float f = 0;
            // NumberStyles.Any also allows thousands separators and exponents, so "1,000" and
            // "1e3" both fail as integers and become Float 1000.
            if (float.TryParse(val, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out f)) {
                return Value.Float(f);
            }
            return Value.String(val);
        }
    }
    
    [ProtoContract]
    public class ValueInteger : Value {
        [ProtoMember(1)]
        public int Value;

        public override float AsFloat() {
            return Value;
        }

        public override int AsInteger() {
            return Value;
        }

        public override string AsString() {
            return Value.ToString();
        }

        public override bool AsBoolean() {
            // Any nonzero integer counts as true.
            return Value != 0;
        }

        public override string ToString() {
            return Value.ToString();
        }
    }

    [ProtoContract]
    public class ValueFloat : Value {
        [ProtoMember(1)]
        public float Value;

        public override float AsFloat() {
            return Value;
        }

        public override int AsInteger() {
            // The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
            return (int)Value;
        }

        public override string AsString() {
            // AsString is culture-invariant, so 2.5 gives "2.5". ToString below uses the current
            // culture and may give "2,5".
            return Value.ToString(CultureInfo.InvariantCulture);
        }

        public override bool AsBoolean() {
            return Value != 0;
        }

        public override string ToString() {
            return Value.ToString();
        }
    }

    [ProtoContract]
    public class ValueString : Value {
        [ProtoMember(1)]
        public string Value;

        public override float AsFloat() {
            float r = 0;
            // If parsing fails, TryParse sets r to 0, so text that is not a number, or a null
            // Value, converts to 0.
            float.TryParse(Value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out r);
            return r;
        }

        public override int AsInteger() {
            int r = 0;
            // Parsing is invariant with NumberStyles.Any, so "2.0" gives 2, but "2.5" has a
            // nonzero fraction, fails, and gives 0 rather than 2.
            int.TryParse(Value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out r);
            return r;
        }

        public override string AsString() {
            return Value;
        }

        public override bool AsBoolean() {
            var r = false;
            // Only "true" and "false", in any letter case, parse; "1" and "yes" both give false.
            bool.TryParse(Value, out r);
            return r;
        }

        public override string ToString() {
            return Value;
        }
    }

    [ProtoContract]
    public class ValueBoolean : Value {
        [ProtoMember(1)]
        public bool Value;

        public override float AsFloat() {
            return Value ? 1 : 0;
        }

        public override int AsInteger() {
            return Value ? 1 : 0;
        }

        public override string AsString() {
            // Lowercase text, which bool.TryParse reads back. ToString below gives "True" or
            // "False" instead.
            return Value ? "true" : "false";
        }

        public override bool AsBoolean() {
            return Value;
        }

        public override string ToString() {
            return Value.ToString();
        }
    }

    [ProtoContract]
    public class ValueTable : Value {
        [ProtoMember(1, OverwriteList = true)]
        public Value[] Values;

        [ProtoMember(2, OverwriteList = true)]
        public Value[] Keys;

        public override UKTuple<Value[], Value[]> AsTable() {
            return new UKTuple<Value[], Value[]>(Values, Keys);
        }

        public override string ToString() {
            // An entry count of -1 marks a table whose Values array is null.
            return string.Format("[ValueTable Entries={0}]", Values != null ? Values.Length : -1);
        }

        /// <summary>
        /// Looks up a value inside this table by key
        /// </summary>
        public Value FindByKey(Value key) {
            // A table without Values finds nothing, whatever the key.
            if (Values == null) {
                return null;
            }
            // If Keys is missing or shorter than Values, the whole table is searched by position
            // and its keys are ignored. For example, with 3 values and 2 keys, key Int(2) returns
            // Values[1]. The key is converted with AsInteger, so String("2") also finds Values[1],
            // and a name that is not a number converts to 0 and finds nothing.
            if (Keys == null || Keys.Length < Values.Length) {
                // positional lookup
                var i = key.AsInteger();
                // lua arrays start with 1
                if (i >= 1 && i <= Values.Length) {
                    return Values[i - 1];
                }
            } else {
                // named lookup
                for (int i = 0; i < Math.Min(Values.Length, Keys.Length); i += 1) {
                    // The stored key is the left operand of IsEqual, so its type decides the
                    // conversion: a stored Int(1) key matches a String("1") lookup.
                    if (Value.IsEqual(Keys[i], key)) {
                        return Values[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds a value by key chain (example: apples.pineapple.cheese)
        /// </summary>
        public Value FindByPath(string path) {
            // Each part is looked up as a string key. A missing part gives null. Once r is no
            // longer a table, the remaining parts are skipped and r is returned as it is, so "a.b"
            // where a is Int(5) returns Int(5).
            var parts = path.Split('.');
            Value r = this;
            for (int i = 0; i < parts.Length; i += 1) {
                var t = r as ValueTable;
                if (t != null) {
                    r = t.FindByKey(Value.String(parts[i]));
                }
            }
            return r;
        }
    }

    [ProtoContract]
    public class ValueEntity : Value {
        [ProtoMember(1)]
        public long ValueEntityUniqueId;

        public override Entity AsEntity(EntityWorld world) {
            // world is dereferenced here, so a null world throws NullReferenceException. The id is
            // looked up when this is called, not when the value was created.
            return world.EntityManager.GetEntityByUniqueId(ValueEntityUniqueId);
        }

        public override string ToString() {
            return string.Format("[ValueEntity {0}]", ValueEntityUniqueId);
        }
    }
}
