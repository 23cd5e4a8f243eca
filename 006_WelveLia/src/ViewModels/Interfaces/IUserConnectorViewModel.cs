/*
 * View model contract with a read-only Id and a settable Type and UsersCount.
 */
using System;

namespace WelveLia.ViewModels.Interfaces;

public interface IUserConnectorViewModel
{
    int Id { get; }
    string Type { get; set; }
    int UsersCount { get; set; }
}
