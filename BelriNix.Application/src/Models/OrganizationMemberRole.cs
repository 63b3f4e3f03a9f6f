/*
 * Roles a member can have in an organization, from owner to viewer.
 */
namespace BelriNix.Application.Models;

public enum OrganizationMemberRole
{
    Owner,
    Administrator,
    Operator,
    Viewer
}
