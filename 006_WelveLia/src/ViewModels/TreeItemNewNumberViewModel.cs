/*
 * Pairs a tree item Guid with a Number string.
 */
using System;

namespace WelveLia.ViewModels;

public class TreeItemNewNumberViewModel
{
    public Guid Id { get; set; }

    public string Number { get; set; }
}
