/*
 * Declares the Page enum: seven named values with no logic attached.
 */
namespace LorleLio
{
    enum Page { Welcome, License, Location, Install, Finish, Uninstall, Uninstalled }
}
