/*
 * Turns an Asset into a PrintRecordData by walking a fixed list of property keys and mapping each
 * key, through a switch, to a PrintRecordProperty that holds the key, a localized label and a
 * display string. Most labels come from the controller's field-label formatting by metadata id,
 * while hardware, software and tracked items read the controller's Localizer directly. Where a
 * related object is null or a collection is empty, the value falls back to an empty string.
 * Protected virtual hooks for formatting and property creation let a subclass supply hardware,
 * software and attachment text, which is empty here, and change the encoding defaults.
 */
namespace TrackIt.Application.Web.Base.Controllers
{
    #region Using Directives

    using System;

    using TrackIt.Application.Web.Base.Models.Report;
    using TrackIt.Application.Web.Framework.Mvc;
    using TrackIt.Core.BOM;
    using TrackIt.Core.BOM.Inventory;

    #endregion

    public class AssetService : TrackItControllerService
    {
        #region Constant Declarations

        /// <summary>
        /// These strings are both the keys GetAssetPrintRecordProperty accepts and the ids stored
        /// on each created property. Callers passing a name must use these exact, case-sensitive
        /// values, because any other name throws NotSupportedException.
        /// </summary>
        protected const string AssetNamePropertyName = "assetName";
        protected const string AuditDatePropertyName = "auditDate";
        protected const string IdPropertyName = "id";
        protected const string AssetTypePropertyName = "assetType";
        protected const string UserPropertyName = "user";
        protected const string LocationPropertyName = "location";
        protected const string DepartmentPropertyName = "department";
        protected const string DepartmentNumberPropertyName = "departmentNumber";
        protected const string RetiredDatePropertyName = "retiredDate";
        protected const string RetiredByPropertyName = "retiredBy";
        protected const string Text1PropertyName = "text1";
        protected const string Text2PropertyName = "text2";
        protected const string Text3PropertyName = "text3";
        protected const string Text4PropertyName = "text4";
        protected const string Text5PropertyName = "text5";
        protected const string Text6PropertyName = "text6";
        protected const string DescriptionPropertyName = "description";
        protected const string ModemPropertyName = "modem";
        protected const string ModemExtensionPropertyName = "modemExtension";
        protected const string NetworkPropertyName = "network";
        protected const string CompanyAssetTagPropertyName = "companyAssetTag";
        protected const string CompanyAssetTagLastScanDatePropertyName = "companyAssetTagLastScanDate";
        protected const string GraphicPropertyName = "graphic";
        protected const string AttachmentsPropertyName = "attachments";
        protected const string HardwarePropertyName = "hardware";
        protected const string SoftwarePropertyName = "software";
        protected const string TrackedItemsPropertyName = "trackedItems";

        #endregion

        /// <summary>
        /// CreateProperty falls back to these when a caller passes null for a flag. They are
        /// instance fields, so changing one affects every later property built by this service that
        /// does not pass its own flag.
        /// </summary>
        protected bool DefaultEncodeName = true;
        protected bool DefaultEncodeValue = true;
        protected bool DefaultTagifyNewLine = true;

        public AssetService(TrackItController controller)
            : base(controller)
        {
        }

        /// <summary>
        /// Hides the base property with a TrackItController-typed view, giving access to the
        /// Localizer and to the label and date formatters used below.
        /// </summary>
        protected new TrackItController Controller { get { return (TrackItController)base.Controller; } }

        /// <summary>
        /// The record is keyed by asset.Id, and the 27 keys are added in array order, so printed
        /// order follows this array. For example, Graphic comes before Attachments here, even
        /// though the switch lists them the other way round.
        /// </summary>
        public PrintRecordData GetAssetPrintRecordData(Asset asset)
        {
            var recordData = new PrintRecordData(asset.Id);
            foreach (var name in new[] { AssetNamePropertyName, AuditDatePropertyName, IdPropertyName, AssetTypePropertyName, UserPropertyName, LocationPropertyName, DepartmentPropertyName, DepartmentNumberPropertyName, RetiredDatePropertyName, RetiredByPropertyName, Text1PropertyName, Text2PropertyName, Text3PropertyName, Text4PropertyName, Text5PropertyName, Text6PropertyName, DescriptionPropertyName, ModemPropertyName, ModemExtensionPropertyName, NetworkPropertyName, CompanyAssetTagPropertyName, CompanyAssetTagLastScanDatePropertyName, GraphicPropertyName, AttachmentsPropertyName, HardwarePropertyName, SoftwarePropertyName, TrackedItemsPropertyName })
            {
                recordData.Add(GetAssetPrintRecordProperty(name, asset));
            }
            return recordData;
        }

        /// <summary>
        /// Only one branch runs per call, so a single property can be fetched without building the
        /// whole record. Unknown names, including null, reach the default branch and throw.
        /// </summary>
        public PrintRecordProperty GetAssetPrintRecordProperty(string name, Asset asset)
        {
            PrintRecordProperty property;
            switch (name)
            {
                case AssetNamePropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(-1229820601), asset.Name);
                    break;

                case AuditDatePropertyName:
                    // Only the first entry of asset.Audits is read, and an empty list gives an
                    // empty value. Passing false for encodeValue leaves the date text unencoded,
                    // while the name uses the default flag.
                    property = this.CreateProperty(
                        name,
                        FormatFieldLabel(14),
                        asset.Audits.Count > 0 ? FormatDate(asset.Audits[0].AuditDate) : string.Empty,
                        null,
                        false);
                    break;

                case IdPropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(-898945655), asset.Identifier);
                    break;

                case AssetTypePropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(897), asset.Type.LocalizedName);
                    break;

                case UserPropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(-1988667863), asset.User != null ? asset.User.FullName : string.Empty);
                    break;

                case LocationPropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(4), asset.Location != null ? asset.Location.Name : string.Empty);
                    break;

                case DepartmentPropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(1), asset.Department != null ? asset.Department.Name : string.Empty);
                    break;

                case DepartmentNumberPropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(2), asset.DepartmentNumber != null ? asset.DepartmentNumber.Number : string.Empty);
                    break;

                case RetiredDatePropertyName:
                    // Date labels go through FormatDateFieldLabel rather than FormatFieldLabel,
                    // and like the audit date the formatted value is not encoded.
                    property = this.CreateProperty(name, FormatDateFieldLabel(-110146037), FormatDate(asset.StateDate), null, false);
                    break;

                case RetiredByPropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(-989617832), asset.StateSetBy);
                    break;

                case Text1PropertyName:
                    // Text1 to Text6 read slots 0 to 5 of the asset's user-defined fields for
                    // UserDefinedFieldType.Asset. Each slot is cast to string, so Text1 is index 0
                    // and Text6 is index 5.
                    property = this.CreateProperty(name, FormatFieldLabel(55), (string)asset.UserDefinedFields[UserDefinedFieldType.Asset][0].Value);
                    break;

                case Text2PropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(84), (string)asset.UserDefinedFields[UserDefinedFieldType.Asset][1].Value);
                    break;

                case Text3PropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(85), (string)asset.UserDefinedFields[UserDefinedFieldType.Asset][2].Value);
                    break;

                case Text4PropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(86), (string)asset.UserDefinedFields[UserDefinedFieldType.Asset][3].Value);
                    break;

                case Text5PropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(87), (string)asset.UserDefinedFields[UserDefinedFieldType.Asset][4].Value);
                    break;

                case Text6PropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(88), (string)asset.UserDefinedFields[UserDefinedFieldType.Asset][5].Value);
                    break;

                case DescriptionPropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(90), asset.Description);
                    break;

                case ModemPropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(4767), asset.ModemNumber);
                    break;

                case ModemExtensionPropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(4768), asset.ModemExtension);
                    break;

                case NetworkPropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(4769), asset.Network != null ? asset.Network.Name : string.Empty);
                    break;

                case CompanyAssetTagPropertyName:
                    property = this.CreateProperty(name, FormatFieldLabel(3180), asset.CompanyAssetUniqueId);
                    break;

                case CompanyAssetTagLastScanDatePropertyName:
                    property = this.CreateProperty(name, FormatDateFieldLabel(3182), FormatDate(asset.CompanyAssetUniqueIdScanDate), null, false);
                    break;

                case AttachmentsPropertyName:
                    // The value comes from FormatAttachments, which is empty in this class unless
                    // a subclass overrides it.
                    property = this.CreateProperty(name, FormatFieldLabel(7978), this.FormatAttachments(asset));
                    break;

                case GraphicPropertyName:
                    // The value is the name of the first file attachment only, or empty when the
                    // asset has none.
                    property = this.CreateProperty(name, FormatFieldLabel(-331166204), asset.FileAttachments.Count > 0 ? asset.FileAttachments[0].Name : string.Empty);
                    break;

                case HardwarePropertyName:
                    // These three labels are taken straight from Controller.Localizer by index, so
                    // they skip the field-label formatting applied to the other properties.
                    property = this.CreateProperty(name, Controller.Localizer[99], this.FormatHardware(asset));
                    break;

                case SoftwarePropertyName:
                    property = this.CreateProperty(name, Controller.Localizer[121], this.FormatSoftware(asset));
                    break;

                case TrackedItemsPropertyName:
                    property = this.CreateProperty(name, Controller.Localizer[91], this.FormatTrackedItems(asset));
                    break;

                default:
                    throw new NotSupportedException(string.Format("Property {0} is not supported.", name));
            }

            return property;
        }

        /// <summary>
        /// This hook, like FormatSoftware and FormatAttachments, returns empty text here, so those
        /// properties print blank unless a subclass fills them in.
        /// </summary>
        protected virtual string FormatHardware(Asset asset)
        {
            return string.Empty;
        }

        protected virtual string FormatSoftware(Asset asset)
        {
            return string.Empty;
        }

        protected virtual string FormatTrackedItems(Asset asset)
        {
            // Counts the items returned by GetViewableItems. A count of zero gives an empty string
            // instead of "0", while 3 items gives "3".
            var count = asset.GetViewableItems().Count;
            return  count <= 0 ? string.Empty : count.ToString();
        }

        protected virtual string FormatAttachments(Asset asset)
        {
            return string.Empty;
        }

        protected virtual string FormatFieldLabel(int metadataId)
        {
            // Delegates to the controller, so overriding this changes every label that goes
            // through FormatFieldLabel in the switch.
            return Controller.FormatFieldLabel(metadataId);
        }

        protected virtual string FormatDateFieldLabel(int metadataId)
        {
            // Always passes true as the controller's second argument.
            return Controller.FormatDateFieldLabel(metadataId, true);
        }

        protected virtual string FormatDate(DateTime? dateTime)
        {
            // Every date property is formatted with the "G" pattern. The value is nullable, so a
            // missing date is passed through for the controller to handle.
            return Controller.FormatDate(dateTime, "G");
        }

        protected virtual PrintRecordProperty CreateProperty(string id, string name, string value, bool? encodeName = null, bool? encodeValue = null, bool? tagifyNewLine = null)
        {
            // Each null flag takes the matching Default field. For example, CreateProperty(id,
            // label, value, null, false) yields encodeName = DefaultEncodeName, encodeValue =
            // false and tagifyNewLine = DefaultTagifyNewLine.
            return new PrintRecordProperty(id, name, value, encodeName ?? this.DefaultEncodeName, encodeValue ?? this.DefaultEncodeValue, tagifyNewLine ?? this.DefaultTagifyNewLine);
        }
    }
}
