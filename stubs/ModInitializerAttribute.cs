/*
 * Stand-in for the game's mod attribute: marks the class whose static method of the given name
 * the game calls at start-up.
 */
using System;

namespace MegaCrit.Sts2.Core.Modding;

[AttributeUsage(AttributeTargets.Class)]
public class ModInitializerAttribute(string methodName) : Attribute
{
    public string MethodName { get; } = methodName;
}
