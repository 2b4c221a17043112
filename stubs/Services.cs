// Stand-in for the Ixvidor runtime's service attributes, read by the generator.
namespace Ixvidor.Core;

/// <summary>Registers the class as itself for the lifetime of the container.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SingletonAttribute : Attribute
{
    public Type? Module { get; set; }
}

/// <summary>Registers the class as TService for the lifetime of the container.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class SingletonAttribute<TService> : Attribute
{
    public Type? Module { get; set; }
}

/// <summary>Registers the class as itself, once per scope.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ScopedAttribute : Attribute
{
    public Type? Module { get; set; }
}

/// <summary>Registers the class as TService, once per scope.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ScopedAttribute<TService> : Attribute
{
    public Type? Module { get; set; }
}

/// <summary>Registers the class as itself, new at each request.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class TransientAttribute : Attribute
{
    public Type? Module { get; set; }
}

/// <summary>Registers the class as TService, new at each request.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class TransientAttribute<TService> : Attribute
{
    public Type? Module { get; set; }
}
