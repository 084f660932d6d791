/*
 * Licence types and records, a licensing service that reports no installed licence, and the
 * product version read from the running assembly. Callers get the service through LicensingFactory
 * and must expect GetLicense to throw.
 */
using System;
using System.Reflection;

namespace TrackIt.Core.Licensing
{
    public enum LicenseType
    {
        Perpetual,
        Subscription
    }

    public enum LicenseItemName
    {
        TrackItOnlineDemo
    }

    public static class LicenseConstants
    {
        /// <summary>
        /// DateTime.MaxValue marks a licence without an end date, so it compares later than any
        /// real ValidToDate.
        /// </summary>
        public static readonly DateTime DoesNotExpire = DateTime.MaxValue;
    }

    /// <summary>
    /// An installed licence, as the licensing service reports it.
    /// </summary>
    public class License
    {
        public string SerialNumber { get; private set; }
        public LicenseType LicenseType { get; private set; }
        public bool ValidToDateDefined { get; private set; }
        public DateTime ValidToDate { get; private set; }

        public bool IsItemLicensed(LicenseItemName item)
        {
            // Returns false for every item, so each licensed-item check reports the item as
            // unlicensed.
            return false;
        }
    }

    public static class LicensingFactory
    {
        /// <summary>
        /// The credentials argument is not used, and each call returns a new service.
        /// </summary>
        public static Licensing GetInstance(object credentials)
        {
            return new Licensing();
        }
    }

    /// <summary>
    /// The licensing service. No licence is installed on this host, so reading one always fails.
    /// </summary>
    public class Licensing : IDisposable
    {
        public License GetLicense()
        {
            throw new InvalidOperationException("No licence is installed.");
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The product's version: that of the platform assembly.
    /// </summary>
    public class ProductVersion
    {
        public ProductVersion(int major, int minor, int build, int revision)
        {
            MajorNumber = major;
            MinorNumber = minor;
            BuildNumber = build;
            RevisionNumber = revision;
        }

        public int MajorNumber { get; private set; }
        public int MinorNumber { get; private set; }
        public int BuildNumber { get; private set; }
        public int RevisionNumber { get; private set; }

        public static ProductVersion Instance
        {
            get
            {
                // Read and built anew on every access, from the assembly that contains this class
                // rather than the one that started the process.
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return new ProductVersion(version.Major, version.Minor, version.Build, version.Revision);
            }
        }
    }
}
