/*
 * Mutable data holder pairing a Guid identifier with an integer Time.
 */
using System;

namespace WelveLia.ViewModels;

public class ProcessTimeViewModel
{
    public Guid Id { get; set; }

    public int Time { get; set; }
}
