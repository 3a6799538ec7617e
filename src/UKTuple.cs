/// <summary>
/// Value pair of the Unity kit; the fields are read as a/b, Item1/Item2 or x/y.
/// </summary>
public struct UKTuple<A, B>
{
    public A a;
    public B b;

    public UKTuple(A a, B b)
    {
        this.a = a;
        this.b = b;
    }

    public A Item1 { get { return a; } }
    public B Item2 { get { return b; } }
    public A x { get { return a; } }
    public B y { get { return b; } }
}

/// <summary>
/// Value triple of the Unity kit; the fields are read as a/b/c or Item1/Item2/Item3.
/// </summary>
public struct UKTuple<A, B, C>
{
    public A a;
    public B b;
    public C c;

    public UKTuple(A a, B b, C c)
    {
        this.a = a;
        this.b = b;
        this.c = c;
    }

    public A Item1 { get { return a; } }
    public B Item2 { get { return b; } }
    public C Item3 { get { return c; } }
}
