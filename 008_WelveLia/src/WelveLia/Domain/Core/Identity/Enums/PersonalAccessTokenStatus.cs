/*
 * States of a personal access token, with values starting at one.
 */
namespace WelveLia.Domain.Core.Identity.Enums;

public enum PersonalAccessTokenStatus
{
    Active = 1,
    Revoked = 2,
    Expired = 3
}
