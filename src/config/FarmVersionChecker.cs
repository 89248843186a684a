/*
 * Tells whether the local farm reports build major version 12; it answers false for any other
 * version, and also when the farm cannot be read, after printing the error.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace config
{
    class FarmVersionChecker
    {
        public static bool IsSP2007()
        {
            try
            {
                if (SPFarm.Local.BuildVersion.Major.ToString() == "12")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("\n Exception in getting sharepoint version : " + ex.Message);
            }
            return false;
        }
    }
}
