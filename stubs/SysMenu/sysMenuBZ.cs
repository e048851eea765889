// Stand-in for the portal's menu-permission check (the portal host is not part of this program):
// it lets every request through.
namespace DB.sysMenu.DAT
{
    public static class sysMenuBZ
    {
        public static void CheckMenuID()
        {
        }
    }
}
