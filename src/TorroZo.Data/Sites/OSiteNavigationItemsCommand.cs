/*
 * Declares a public class in the TorroZo.Data.Sites namespace that has no members.
 */
using Nest;
using TorroZo.Common;
using TorroZo.Common.Entities;
using TorroZo.Common.Sites;
using TorroZo.Common.Workflows;
using TorroZo.Data.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Sites;

public class OSiteNavigationItemsCommand
{
}
