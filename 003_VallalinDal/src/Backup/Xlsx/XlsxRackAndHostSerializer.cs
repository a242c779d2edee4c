/*
 * Converts rack and host backup entities to and from xlsx workbooks built with NPOI. Serialize
 * writes a Racks sheet with one row per rack and a Devices sheet with one row per host. Each
 * rack's hosts come first, then hosts without a rack, plus extra "model/profile/attribute" columns
 * for host attributes and a rack-name dropdown. DeSerialize reads a workbook back: with a Racks
 * sheet it parses the full layout, otherwise a shorter Devices layout whose racks are built from
 * the rack names it finds. SerializeTemplate writes model names into a template file's
 * Configuration sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vallalin.Common.Enums;
using Vallalin.Common.Types;
using Vallalin.Dal.Backup.Entities.Xlsx;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Vallalin.Dal.Backup.Xlsx;

public static class XlsxRackAndHostSerializer
{
    #region Constants

    private const string DEVICES_SHEET = "Devices";
    private const string RACKS_SHEET = "Racks";
    private const string CONFIGURATION_SHEET = "Configuration";

    /// <summary>
    /// Header order of the full Devices sheet; CreateDeviceRow writes and DeSerialize reads cells
    /// by these same positions, so inserting or moving a name here means changing both index lists.
    /// </summary>
    private static readonly string[] DevicesColumns = { "RACK_NAME", "POS_IN_RACK", "MODEL_NAME", "HOST_NAME", "PROFILE_NAME", "HOST_GUID", "POS_IN_UNIT", "SLOT", "PATH", "IP", "MAC", "CONTROLLER_IP2", "MAC2", "SERIAL_NUMBER", "PROTOCOL", "ACCOUNT_GUID", "ACCOUNT_NAME", "MGMT_LOGIN", "MGMT_PASSWORD", "SNMP_COMMUNITY", "SNMP_VERSION", "SAN_IP", "SAN_SYS_ID", "SAN_WWN", "SAN_TRAYREF", "NETAPP_OPTION", "ERROR_COMPENSATION", "OWNER_USERNAME", "TRACK_REFERENCE_CONFIG" };
    private static readonly string[] DevicesColumnsComments = new string[0]; 
    /// <summary>
    /// Header order of the Racks sheet, matching the cell indices used in CreateRackRow and in
    /// DeSerialize.
    /// </summary>
    private static readonly string[] RacksColumns = { "RACK_NAME", "RACK_SIZE", "RACK_DESCRIPTION", "RACK_INPUT_POWER" };
    private static readonly string[] RacksColumnsComments = new string[0]; 

    /// <summary>
    /// Column names of the shorter device layout; DeSerializeShort reads these positions, e.g. IP
    /// at index 3 and HOST_NAME at index 8.
    /// </summary>
    private static readonly string[] DevicesColumnsShort = { "RACK_NAME", "POS_IN_RACK", "MODEL_NAME", "IP", "MGMT_LOGIN", "MGMT_PASSWORD", "SNMP_COMMUNITY", "SNMP_VERSION", "HOST_NAME", "POS_IN_UNIT" };

    #endregion


    #region Public methods

    /// <summary>
    /// Returns the workbook written into a new stream. With includeData false only the header rows
    /// and the row 1 written by CreateComments are produced, giving a sheet to fill in; extra
    /// attribute columns are still computed from the given hosts in that case.
    /// </summary>
    public static MemoryStream Serialize(IList<RackBackupEntity> racks, IList<HostBackupEntity> hostsWithoutRack, bool includeData = true)
    {
        // Create a new workbook and two worksheets, devices and racks
        var workbook = new XSSFWorkbook();
        var devicesSheet = workbook.CreateSheet(DEVICES_SHEET);
        var racksSheet = workbook.CreateSheet(RACKS_SHEET);

        // Create a style for bold font
        var boldFont = CreateBoldFont(workbook);

        // Get all extra columns for the xlsx file
        var extraColumns = PrepareExtraColumnsForAttributes(racks, hostsWithoutRack);

        // Create the first row for headers
        CreateDevicesHeader(devicesSheet, workbook, boldFont, extraColumns, DevicesColumns);
        // Extra attribute column indices are assigned in CreateDevicesHeader, so headers must be
        // made before any device row is written.
        CreateRacksHeader(racksSheet, workbook, boldFont);

        if (includeData)
        {
            // Create data for racks and hosts rows
            var rackRowIndex = 1;
            // Row 0 of each sheet holds the headers, so data starts at row 1 in both sheets; the
            // two counters advance separately because a rack can hold zero or many hosts.
            var deviceRowIndex = 1;

            foreach (var rack in racks)
            {
                CreateRackRow(racksSheet, rackRowIndex, rack);

                foreach (var host in rack.Hosts)
                {
                    CreateDeviceRow(devicesSheet, deviceRowIndex, host, extraColumns);
                    deviceRowIndex++;
                }

                rackRowIndex++;
            }

            // Rackless hosts follow all hosts of racks; on read-back DeSerialize files a host as
            // rackless when its RACK_NAME cell is empty.
            foreach (var host in hostsWithoutRack)
            {
                CreateDeviceRow(devicesSheet, deviceRowIndex, host, extraColumns);
                deviceRowIndex++;
            }
        }
        else
        {
            // Create commentary for variables
            CreateComments(devicesSheet, DevicesColumnsComments);
            CreateComments(racksSheet, RacksColumnsComments);
        }

        // Added in both branches so the template and the full export alike offer the rack names
        // from the Racks sheet in column A.
        AddDropdownForRackNameColumn(devicesSheet);

        var stream = new MemoryStream();
        workbook.Write(stream);
        return stream;
    }

    /// <summary>
    /// Loads template.xlsx from the Xlsx folder relative to the process working directory and
    /// writes one model name per row into column F (index 5) of the Configuration sheet, starting
    /// at the second row.
    /// </summary>
    public static MemoryStream SerializeTemplate(IEnumerable<DeviceModelEntity> models)
    {
        using var stream = new FileStream(Path.Combine("Xlsx", "template.xlsx"), FileMode.Open, FileAccess.Read);

        var workbook = new XSSFWorkbook(stream);
        var configurationSheet = workbook.GetSheet(CONFIGURATION_SHEET);
        var rowIndex = 1;
        foreach (var model in models)
        {
            // Reusing an existing row or cell keeps whatever else the template already has in that
            // row; a model list longer than the template simply adds rows.
            var row = configurationSheet.GetRow(rowIndex) ?? configurationSheet.CreateRow(rowIndex);

            var cell = row.GetCell(5) ?? row.CreateCell(5);
            cell.SetCellValue(model.Name);
            rowIndex++;
        }

        var outputStream = new MemoryStream();
        workbook.Write(outputStream);
        return outputStream;
    }

    /// <summary>
    /// Picks the parser by layout: a workbook with a Racks sheet is taken as the full export
    /// written by Serialize, anything else as the short layout.
    /// </summary>
    public static Tuple<IList<RackBackupEntity>, IList<HostBackupEntity>> DeSerialize(MemoryStream stream)
    {
        var workbook = new XSSFWorkbook(stream);

        var racksSheet = workbook.GetSheet(RACKS_SHEET);

        return racksSheet != null ? DeSerialize(workbook) : DeSerializeShort(workbook);
    }

    #endregion


    #region Private methods

    /// <summary>
    /// Builds one ExtraColumn per attribute per model/profile group, only from hosts that have
    /// attributes. Example: hosts A and B, both model "X" and profile "Y", with A having attributes
    /// "t" and "u", give headers "X/Y/t" and "X/Y/u", each listing A and B.
    /// </summary>
    private static List<ExtraColumn> PrepareExtraColumnsForAttributes(IList<RackBackupEntity> racks, IList<HostBackupEntity> hostsWithoutRack)
    {
        var extraColumns = new List<ExtraColumn>();

        var allHosts = new List<HostBackupEntity>();
        allHosts.AddRange(racks.SelectMany(x => x.Hosts));
        allHosts.AddRange(hostsWithoutRack);

        // Hosts without attributes add no columns and, not being in any AssociatedRows, get no
        // attribute cells.
        var allHostsWithHostAttributes = allHosts.Where(x => x.Attributes.Any()).ToList();

        // Get the group of hosts by its model and profile
        var groupOfHosts = allHostsWithHostAttributes.GroupBy(x => x.ModelName + "/" + x.ProfileName).ToList();

        foreach (var hostGroup in groupOfHosts)
        {
            // Columns come only from the first host in each model/profile group. An attribute that
            // the first host lacks gets no column, and a later host that lacks a listed attribute
            // leaves that cell blank.
            var firstHost = hostGroup.First();

            // Check attributes for a host
            foreach (var attribute in firstHost.Attributes)
            {
                var extraHeader = hostGroup.Key + "/" + attribute.Name;

                // Each column gets its own list holding every host in the group; CreateDeviceRow
                // searches it by Guid.
                var associatedRows = hostGroup.Select(x => x).ToList();
                extraColumns.Add(new ExtraColumn(extraHeader, associatedRows));
            }
        }

        return extraColumns;
    }

    /// <summary>
    /// Writes the fixed headers from index 0, then the extra headers directly after them, storing
    /// each one's column number in ExtraColumn.Index. With the 29 DevicesColumns the first extra
    /// column lands at index 29.
    /// </summary>
    private static void CreateDevicesHeader(ISheet devicesSheet, IWorkbook workbook, IFont font, List<ExtraColumn> extraColumns, string[] deviceColumns)
    {
        // Create extra columns for host attributes
        var headerRow = devicesSheet.CreateRow(0);

        for (var i = 0; i < deviceColumns.Length; i++)
            CreateHeaderCell(headerRow, workbook, font, i, deviceColumns[i]);

        for (var i = deviceColumns.Length; i < deviceColumns.Length + extraColumns.Count; i++)
        {
            var extraColumn = extraColumns[i - deviceColumns.Length];

            CreateHeaderCell(headerRow, workbook, font, i, extraColumn.Header);

            extraColumn.Index = i;
        }
    }

    private static void CreateRacksHeader(ISheet racksSheet, IWorkbook workbook, IFont font)
    {
        var headerRow = racksSheet.CreateRow(0);

        for (var i = 0; i < RacksColumns.Length; i++)
            CreateHeaderCell(headerRow, workbook, font, i, RacksColumns[i]);
    }

    /// <summary>
    /// Size and input power are written as numeric cells; null leaves the cell blank, which
    /// DeSerialize reads back as null.
    /// </summary>
    private static void CreateRackRow(ISheet racksSheet, int rackRowIndex, RackBackupEntity rack)
    {
        var row = racksSheet.CreateRow(rackRowIndex);

        CreateCell(row, 0, rack.Name);
        CreateCell(row, 1, (double?)rack.Size);
        CreateCell(row, 2, rack.Description);
        CreateCell(row, 3, (double?)rack.InputPower);
    }

    /// <summary>
    /// Cell indices 0 to 28 follow DevicesColumns. Guid, position in unit, NetApp option and the
    /// two bool flags are written as text so DeSerialize can read them back with Guid.Parse,
    /// Enum.Parse and bool.Parse.
    /// </summary>
    private static void CreateDeviceRow(ISheet devicesSheet, int deviceRowIndex, HostBackupEntity host, List<ExtraColumn> extraColumns)
    {
        var row = devicesSheet.CreateRow(deviceRowIndex);

        CreateCell(row, 0, host.RackName);
        CreateCell(row, 1, (double?)host.PositionInRack);
        CreateCell(row, 2, host.ModelName);
        CreateCell(row, 3, host.Name);
        CreateCell(row, 4, host.ProfileName);
        CreateCell(row, 5, host.Guid?.ToString());
        CreateCell(row, 6, host.PositionInUnit?.ToString());
        CreateCell(row, 7, host.Slot);
        CreateCell(row, 8, host.Path);
        CreateCell(row, 9, host.Ip);
        CreateCell(row, 10, host.Mac);
        CreateCell(row, 11, host.ControllerIp2);
        CreateCell(row, 12, host.Mac2);
        CreateCell(row, 13, host.SerialNumber);
        CreateCell(row, 14, host.Protocol);
        CreateCell(row, 15, host.AccountGuid?.ToString());
        CreateCell(row, 16, host.AccountName);
        CreateCell(row, 17, host.ManagementLogin);
        CreateCell(row, 18, host.ManagementPassword);
        CreateCell(row, 19, host.SnmpCommunity);
        CreateCell(row, 20, host.SnmpVersion);
        CreateCell(row, 21, host.SantricityIp);
        CreateCell(row, 22, host.SantricitySystemId);
        CreateCell(row, 23, host.Wwn);
        CreateCell(row, 24, host.TrayRef);
        CreateCell(row, 25, host.NetAppOption?.ToString());
        CreateCell(row, 26, host.ErrorCompensation.ToString());
        CreateCell(row, 27, host.OwnerUsername);
        CreateCell(row, 28, host.TrackReferenceConfig.ToString());

        //fill in attributes
        foreach (var extraColumn in extraColumns)
        {
            // Only columns from the host's own model/profile group list it, so cells of other
            // groups' columns stay empty.
            var rowWithAttribute = extraColumn.AssociatedRows.FirstOrDefault(x => x.Guid == host.Guid);

            if (rowWithAttribute is null)
                continue;

            // The header is "model/profile/attribute", so the attribute is matched against the
            // whole header. A host without that attribute leaves the cell blank.
            var attribute = rowWithAttribute.Attributes.FirstOrDefault(x => extraColumn.Header == rowWithAttribute.ModelName + "/" + rowWithAttribute.ProfileName + "/" + x.Name);

            if (attribute is null)
                continue;

            CreateCell(row, extraColumn.Index, attribute.ToStringExceptName());
        }
    }

    /// <summary>
    /// Each header cell gets a new cell style, all sharing the one bold font passed in.
    /// </summary>
    private static void CreateHeaderCell(IRow headerRow, IWorkbook workbook, IFont font, int index, string value)
    {
        var cell = headerRow.CreateCell(index);
        cell.SetCellValue(value);
        cell.CellStyle = workbook.CreateCellStyle();
        cell.CellStyle.SetFont(font);
    }

    private static void CreateCell(IRow row, int columnIndex, string value)
    {
        var cell = row.CreateCell(columnIndex);
        cell.SetCellValue(value);
    }

    /// <summary>
    /// A null value still creates the cell but leaves it blank rather than writing zero.
    /// </summary>
    private static void CreateCell(IRow row, int columnIndex, double? value)
    {
        var cell = row.CreateCell(columnIndex);
        if (value.HasValue)
        {
            cell.SetCellValue(value.Value);
        }
    }

    private static IFont CreateBoldFont(IWorkbook workbook)
    {
        var font = workbook.CreateFont();
        font.FontHeightInPoints = 11;
        font.FontName = "Calibri";
        font.IsBold = true;
        return font;
    }

    /// <summary>
    /// Parses the full layout. Racks are read first so that each device row can be attached to an
    /// already built rack by name.
    /// </summary>
    private static Tuple<IList<RackBackupEntity>, IList<HostBackupEntity>> DeSerialize(XSSFWorkbook workbook)
    {
        var racks = new List<RackBackupEntity>();
        var hostsWithoutRack = new List<HostBackupEntity>();

        var devicesSheet = workbook.GetSheet(DEVICES_SHEET);
        var racksSheet = workbook.GetSheet(RACKS_SHEET);

        // LastRowNum is the zero-based index of the last row, hence the inclusive bound; row 0 is
        // the header.
        for (var rowIndex = 1; rowIndex <= racksSheet.LastRowNum; rowIndex++)
        {
            // GetRow returns null for a row that was never written inside the range, and such a
            // row is skipped.
            var row = racksSheet.GetRow(rowIndex);
            if (row == null)
                continue;

            // Empty size or power cells become null; any other text must parse as a whole number
            // or int.Parse and long.Parse throw.
            var rack = new RackBackupEntity
            {
                Name = row.GetCell(0)?.ToString(),
                Size = string.IsNullOrEmpty(row.GetCell(1)?.ToString()) ? null : int.Parse(row.GetCell(1)!.ToString()!),
                Description = row.GetCell(2)?.ToString(),
                InputPower = string.IsNullOrEmpty(row.GetCell(3)?.ToString()) ? null : long.Parse(row.GetCell(3)!.ToString()!),
                Hosts = new List<HostBackupEntity>()
            };

            racks.Add(rack);
        }

        // Extract attributes
        var overallHostAttributes = new List<ExtraColumn>();

        var headerRow = devicesSheet.GetRow(0);

        // Scanning for attribute headers starts at this index; the fixed header found here has no
        // '/' and is dropped by the three-part check below.
        const int headerColumnCount = 28;

        for (var columnIndex = headerColumnCount; columnIndex < headerRow.LastCellNum; columnIndex++)
        {
            var headerCell = headerRow.GetCell(columnIndex);

            if (headerCell == null)
                continue;

            var headerCellString = headerCell.ToString();

            var hostAttributeTags = headerCellString.Split('/');

            // A header needs at least model, profile and attribute name separated by '/'; anything
            // shorter is not treated as an attribute column.
            if (hostAttributeTags.Length < 3)
                continue;

            overallHostAttributes.Add(new ExtraColumn(headerCellString, associatedRows: new List<HostBackupEntity>()) { Index = columnIndex });
        }

        for (var rowIndex = 1; rowIndex <= devicesSheet.LastRowNum; rowIndex++)
        {
            var row = devicesSheet.GetRow(rowIndex);
            if (row == null)
                continue;
            // Missing cells become null. When its cell is absent, ERROR_COMPENSATION defaults to
            // false and TRACK_REFERENCE_CONFIG to true. Guid, enum and bool cells that are present
            // but not parseable throw.
            var host = new HostBackupEntity
            {
                RackName = row.GetCell(0)?.ToString(),
                PositionInRack = string.IsNullOrEmpty(row.GetCell(1)?.ToString()) ? null : int.Parse(row.GetCell(1)!.ToString()!),
                ModelName = row.GetCell(2)?.ToString(),
                Name = row.GetCell(3)?.ToString(),
                ProfileName = row.GetCell(4)?.ToString(),
                Guid = string.IsNullOrEmpty(row.GetCell(5)?.ToString()) ? null : Guid.Parse(row.GetCell(5)!.ToString()!),
                PositionInUnit = string.IsNullOrEmpty(row.GetCell(6)?.ToString()) ? null : Enum.Parse<PositionInUnit>(row.GetCell(6)!.ToString()!, true),
                Slot = row.GetCell(7)?.ToString(),
                Path = row.GetCell(8)?.ToString(),
                Ip = row.GetCell(9)?.ToString(),
                Mac = row.GetCell(10)?.ToString(),
                ControllerIp2 = row.GetCell(11)?.ToString(),
                Mac2 = row.GetCell(12)?.ToString(),
                SerialNumber = row.GetCell(13)?.ToString(),
                Protocol = row.GetCell(14)?.ToString(),
                AccountGuid = string.IsNullOrEmpty(row.GetCell(15)?.ToString()) ? null : Guid.Parse(row.GetCell(15)!.ToString()!),
                AccountName = row.GetCell(16)?.ToString(),
                ManagementLogin = row.GetCell(17)?.ToString(),
                ManagementPassword = row.GetCell(18)?.ToString(),
                SnmpCommunity = row.GetCell(19)?.ToString(),
                SnmpVersion = row.GetCell(20)?.ToString(),
                SantricityIp = row.GetCell(21)?.ToString(),
                SantricitySystemId = row.GetCell(22)?.ToString(),
                Wwn = row.GetCell(23)?.ToString(),
                TrayRef = row.GetCell(24)?.ToString(),
                NetAppOption = string.IsNullOrEmpty(row.GetCell(25)?.ToString()) ? null : Enum.Parse<NetAppApi>(row.GetCell(25)!.ToString()!, true),
                ErrorCompensation = bool.Parse(row.GetCell(26)?.ToString() ?? "false"),
                OwnerUsername = row.GetCell(27)?.ToString(), 
                TrackReferenceConfig = bool.Parse(row.GetCell(28)?.ToString() ?? "true")
            };


            // 1) Attributes
            foreach (var attribute in overallHostAttributes)
            {
                // A column belongs to this host only if its header starts with the host's own
                // "model/profile/". Example: a host with model "X" and profile "Y" takes "X/Y/t"
                // but not "X/Z/t"; the comparison is ordinal, so case must match exactly.
                var prefix = host.ModelName + "/" + host.ProfileName + "/";

                if (!attribute.Header.StartsWith(prefix, StringComparison.Ordinal))
                    continue;

                var value = row.GetCell(attribute.Index);

                if (value == null)
                    continue;

                var parsedValue = value.ToString();

                // The cell holds the attribute without its name, and the name is taken back from
                // the header after the model and profile.
                var headerAttributeParsed = HostAttributeExtensions.FromStringExceptName(parsedValue, attribute.Header.Substring(prefix.Length));

                host.Attributes.Add(headerAttributeParsed);
            }

            // An empty or missing rack name puts the host into the rackless list.
            if (string.IsNullOrEmpty(host.RackName))
            {
                hostsWithoutRack.Add(host);
            }
            else
            {
                // Rack names match ignoring case. When no rack in the Racks sheet has this name,
                // the host is added to neither list.
                var associatedRack = racks.FirstOrDefault(x => String.Equals(x.Name, host.RackName, StringComparison.InvariantCultureIgnoreCase));
                associatedRack?.Hosts.Add(host);
            }
        }

        return new Tuple<IList<RackBackupEntity>, IList<HostBackupEntity>>(racks, hostsWithoutRack);
    }

    /// <summary>
    /// Parses the short layout, which has no Racks sheet: racks are made on the fly from the
    /// RACK_NAME values, all given the size read from the Configuration sheet.
    /// </summary>
    private static Tuple<IList<RackBackupEntity>, IList<HostBackupEntity>> DeSerializeShort(XSSFWorkbook workbook)
    {
        var racks = new List<RackBackupEntity>();
        var hostsWithoutRack = new List<HostBackupEntity>();

        var devicesSheet = workbook.GetSheet(DEVICES_SHEET);

        // Read once before the loop; the workbook needs a Configuration sheet with a first row.
        var rackSize = ExtractRackSize(workbook);
        for (var rowIndex = 1; rowIndex <= devicesSheet.LastRowNum; rowIndex++)
        {
            var row = devicesSheet.GetRow(rowIndex);
            if (row == null)
                continue;
            var host = new HostBackupEntity();

            // IP
            var ipColumn = row.GetCell(3)?.ToString();

            // Rows without an IP are skipped entirely, before any rack is created for them.
            if (string.IsNullOrEmpty(ipColumn))
                continue;

            // The IP cell can carry up to three addresses separated by ';'. Example: "a; b" gives
            // Ip "a", ControllerIp2 "b" and NetAppOption RestApiDefault; "a;b;c" instead sets
            // SantricityIp "c". With four or more parts no address is set, but the row is still
            // imported.
            var parsedIp = ipColumn.Split(";", StringSplitOptions.TrimEntries);

            if (parsedIp.Length == 1)
            {
                host.Ip = parsedIp[0];
            }
            else if (parsedIp.Length == 2)
            {
                host.Ip = parsedIp[0];
                host.ControllerIp2 = parsedIp[1];
                host.NetAppOption = NetAppApi.RestApiDefault;
            }
            else if (parsedIp.Length == 3)
            {
                host.Ip = parsedIp[0];
                host.ControllerIp2 = parsedIp[1];
                host.SantricityIp = parsedIp[2];
            }

            host.RackName = row.GetCell(0)?.ToString();

            if (string.IsNullOrEmpty(host.RackName))
            {
                hostsWithoutRack.Add(host);
            }
            else
            {
                var rack = racks.FirstOrDefault(x => String.Equals(x.Name, host.RackName, StringComparison.InvariantCultureIgnoreCase));

                // The first host naming a rack creates it; later hosts with the same name in any
                // letter case join it, and the rack keeps the first spelling.
                if (rack is null)
                {
                    rack = new RackBackupEntity
                    {
                        Name = host.RackName,
                        Size = rackSize,
                        Hosts = new List<HostBackupEntity>()
                    };

                    racks.Add(rack);
                }

                rack.Hosts.Add(host);
            }

            // POS IN RACK
            var posInRack = row.GetCell(1);
            // The host is already in a list, so the fields set from here on still reach the
            // returned entities through the same reference.
            host.PositionInRack = string.IsNullOrEmpty(posInRack?.ToString()) ? null : int.Parse(posInRack.ToString()!);

            // MODEL NAME
            host.ModelName = row.GetCell(2)?.ToString();

            // MGMT_LOGIN
            host.ManagementLogin = row.GetCell(4)?.ToString();

            // MGMT_PSWD
            host.ManagementPassword = row.GetCell(5)?.ToString();

            // SNMP_COM
            host.SnmpCommunity = row.GetCell(6)?.ToString();

            // SNMP_VER
            host.SnmpVersion = row.GetCell(7)?.ToString();

            // HOST_NAME
            host.Name = row.GetCell(8)?.ToString();

            //POS IN UNIT
            var posInUnit = row.GetCell(9);
            host.PositionInUnit = string.IsNullOrEmpty(posInUnit?.ToString()) ? null : Enum.Parse<PositionInUnit>(posInUnit.ToString()!, true);

            //PROTOCOL
            host.Protocol = "https";
            // Fixed values for fields the short layout does not carry: https as protocol, the root
            // catalog as path and the root user as owner.
            host.Path = RootCatalog.Name;
            host.OwnerUsername = RootUser.Name;
        }

        return new Tuple<IList<RackBackupEntity>, IList<HostBackupEntity>>(racks, hostsWithoutRack);
    }

    /// <summary>
    /// Writes each entry into row 1, directly under the header, at the column with the same index.
    /// It is called only when no data rows are written, since row 1 is also the first data row.
    /// </summary>
    private static void CreateComments(ISheet sheet, string[] comments)
    {
        var headerRow = sheet.CreateRow(1);

        for (var i = 0; i < comments.Length; i++)
            CreateCell(headerRow, i, comments[i]);
    }

    /// <summary>
    /// Reads the rack size from cell D1 (row 0, index 3) of the Configuration sheet. When that cell
    /// is missing, GroupConstants.GroupAttributeUnitsValue is parsed instead; a non-numeric value
    /// throws.
    /// </summary>
    private static int ExtractRackSize(XSSFWorkbook workbook)
    {
        var configurationSheet = workbook.GetSheet(CONFIGURATION_SHEET);

        var configurationRow = configurationSheet.GetRow(0);

        var rackSize = int.Parse(configurationRow.GetCell(3)?.ToString() ?? GroupConstants.GroupAttributeUnitsValue);

        return rackSize;
    }

    private static void AddDropdownForRackNameColumn(ISheet devicesSheet)
    {
        var validationHelper = devicesSheet.GetDataValidationHelper();

        // Restrict the first column to the rack names listed in the racks sheet
        var addressList = new CellRangeAddressList();
        // Zero-based rows 1 to 999999 of column A, covering the data rows below the header.
        addressList.AddCellRangeAddress(new CellRangeAddress(1, 999999, 0, 0));
        // List values come from column A of the Racks sheet starting at row 2, the first row after
        // its header, so racks entered there show up in the dropdown.
        var validationConstraint = validationHelper.CreateFormulaListConstraint($"={RACKS_SHEET}!$A$2:$A${999999}");
        var dataValidation = (XSSFDataValidation)validationHelper.CreateValidation(validationConstraint, addressList);
        // A typed value that is not in the list is rejected with an error box.
        dataValidation.ShowErrorBox = true;

        // Add the validation to the first column of the devices sheet
        devicesSheet.AddValidationData(dataValidation);
    }

    #endregion


    /// <summary>
    /// Links a host-attribute header to its column index and to the hosts whose attributes feed it.
    /// </summary>
    private class ExtraColumn
    {
        public string Header { get; }
        public List<HostBackupEntity> AssociatedRows { get; }
        /// <summary>
        /// Set by CreateDevicesHeader when writing, or from the header's position when reading;
        /// attribute cells are written and read at this index.
        /// </summary>
        public int Index { get; set; }

        public ExtraColumn(string header, List<HostBackupEntity> associatedRows)
        {
            Header = header;
            AssociatedRows = associatedRows;
        }
    }
}
