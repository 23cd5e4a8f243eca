/*
 * Pairs a node Guid with an integer status value.
 */
using System;

namespace WelveLia.InputModels;

public class NodeItemRequest
{
    public Guid Id { get; set; }
    public int Status { get; set; }
}
