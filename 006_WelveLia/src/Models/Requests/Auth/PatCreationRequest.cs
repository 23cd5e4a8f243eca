/*
 * Request body carrying only an expiration date, with no validation attached in this type.
 */
using System;

namespace WelveLia.Models.Requests.Auth;
public class PatCreationRequest
{
    public DateTime ExpirationDate { get; init; }
}
