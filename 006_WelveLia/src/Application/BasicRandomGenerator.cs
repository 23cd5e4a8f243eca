/*
 * Produces random integers and GUIDs for IRandomGenerator from one shared static Random.
 */
using WelveLia.Application.Interfaces.Core.Utilits;
using System;


namespace WelveLia.Application;

public class BasicRandomGenerator : IRandomGenerator
{
    private static readonly Random _random = new Random();

    /// <summary>
    /// Upper bound is exclusive, so results run from 1 to int.MaxValue - 1.
    /// </summary>
    public int NextPositiveInt() => _random.Next(1, int.MaxValue); // >0

    public Guid NewGuid() => Guid.NewGuid();
}
