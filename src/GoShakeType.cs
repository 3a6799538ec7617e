/*
 * Flag values are powers of two so kinds combine, e.g. Position | Eulers is 5.
 */
using System;

[Flags]
public enum GoShakeType
{
	Position = 1,
	Scale = 2,
	Eulers = 4
}
