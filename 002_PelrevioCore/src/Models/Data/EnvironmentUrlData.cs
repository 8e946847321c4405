/*
 * Describes one server environment by a display name, a region, a region type and two root URLs,
 * Base and Atom. It also provides ready-made presets for five production regions, staging
 * environments 2 to 12 and a local setup. FormatUrls normalizes the two URLs into a new object,
 * and GetDomainOrHostname picks one of them by a flag and passes it to CoreHelpers.GetDomain. The
 * presets are shared static instances with settable properties, so a change made to one is seen by
 * every later reader.
 */
using Pelrevio.Core.Enums;
using System.Text.RegularExpressions;

namespace Pelrevio.Core.Models.Data;

public class EnvironmentUrlData
{
	public string Name { get; set; }
	public Region Region { get; set; }
	public RegionType RegionType { get; set; }
	public string Base { get; set; }
	public string Atom { get; set; }
	
	/// <summary>
	/// True only when both Base and Atom are null or empty; a whitespace-only URL counts as present
	/// here, although FormatUrl treats it as missing. Name and region play no part.
	/// </summary>
	public bool IsEmpty { get { return string.IsNullOrEmpty(Base) && string.IsNullOrEmpty(Atom); } }

	public EnvironmentUrlData FormatUrls()
	{
		return new EnvironmentUrlData
		{
			Base = FormatUrl(Base),
			Atom = FormatUrl(Atom)
		};
	}

	private string FormatUrl(string url)
	{
		// Null, empty or whitespace-only input gives null, not an empty string.
		if (string.IsNullOrWhiteSpace(url)) { return null; }

		// Trimming first matters because the slash pattern is anchored at the end, so trailing
		// spaces would otherwise hide slashes from it.
		url = url.Trim();

		// Remove trailing slashes
		url = Regex.Replace(url, @"\/+$", string.Empty);

		// Add https:// if it is missing
		if (!url.StartsWith("http://") && !url.StartsWith("https://"))
		{
			url = "https://" + url;
		}

		return url.Trim();
	}

	/// <summary>
	/// Reads Base by default and Atom when isClover is false, and passes the stored value on
	/// without formatting it.
	/// </summary>
	public string GetDomainOrHostname(bool isClover = true)
	{
		var url = Base;
		if (!isClover) { url = Atom; }

		return Utilities.CoreHelpers.GetDomain(url);
	}

	/// <summary>
	/// Production presets share one pattern: Base is on the region's -clover host and Atom is on
	/// the plain region host, both over https.
	/// </summary>
	public static EnvironmentUrlData DefaultAU = new()
	{
		Name = "Australia",
		Region = Region.AU,
		RegionType = RegionType.Production,
		Base = "https://au-clover.msp-vault.example",
		Atom = "https://au.msp-vault.example"
	};

	public static EnvironmentUrlData DefaultCA = new()
	{
		Name = "Canada",
		Region = Region.CA,
		RegionType = RegionType.Production,
		Base = "https://ca-clover.msp-vault.example",
		Atom = "https://ca.msp-vault.example"
	};

	public static EnvironmentUrlData DefaultDE = new()
	{
		Name = "Germany",
		Region = Region.DE,
		RegionType = RegionType.Production,
		Base = "https://de-clover.msp-vault.example",
		Atom = "https://de.msp-vault.example"
	};

	public static EnvironmentUrlData DefaultUK = new()
	{
		Name = "United Kingdom",
		Region = Region.UK,
		RegionType = RegionType.Production,
		Base = "https://uk-clover.msp-vault.example",
		Atom = "https://uk.msp-vault.example"
	};

	public static EnvironmentUrlData DefaultUS = new()
	{
		Name = "United States",
		Region = Region.US,
		RegionType = RegionType.Production,
		Base = "https://us-clover.msp-vault.example",
		Atom = "https://us.msp-vault.example",
	};

	/// <summary>
	/// Staging presets repeat that pattern with stage-numbered hosts and RegionType.Staging.
	/// </summary>
	public static EnvironmentUrlData DefaultStage2 = new()
	{
		Name = "Stage 2",
		Region = Region.Stage2,
		RegionType = RegionType.Staging,
		Base = "https://stage2-clover.msp-vault.example",
		Atom = "https://stage2.msp-vault.example",
	};

	public static EnvironmentUrlData DefaultStage3 = new()
	{
		Name = "Stage 3",
		Region = Region.Stage3,
		RegionType = RegionType.Staging,
		Base = "https://stage3-clover.msp-vault.example",
		Atom = "https://stage3.msp-vault.example",
	};

	public static EnvironmentUrlData DefaultStage4 = new()
	{
		Name = "Stage 4",
		Region = Region.Stage4,
		RegionType = RegionType.Staging,
		Base = "https://stage4-clover.msp-vault.example",
		Atom = "https://stage4.msp-vault.example",
	};
	public static EnvironmentUrlData DefaultStage5 = new()
	{
		Name = "Stage 5",
		Region = Region.Stage5,
		RegionType = RegionType.Staging,
		Base = "https://stage5-clover.msp-vault.example",
		Atom = "https://stage5.msp-vault.example",
	};
	public static EnvironmentUrlData DefaultStage6 = new()
	{
		Name = "Stage 6",
		Region = Region.Stage6,
		RegionType = RegionType.Staging,
		Base = "https://stage6-clover.msp-vault.example",
		Atom = "https://stage6.msp-vault.example",
	};
	public static EnvironmentUrlData DefaultStage7 = new()
	{
		Name = "Stage 7",
		Region = Region.Stage7,
		RegionType = RegionType.Staging,
		Base = "https://stage7-clover.msp-vault.example",
		Atom = "https://stage7.msp-vault.example",
	};
	public static EnvironmentUrlData DefaultStage8 = new()
	{
		Name = "Stage 8",
		Region = Region.Stage8,
		RegionType = RegionType.Staging,
		Base = "https://stage8-clover.msp-vault.example",
		Atom = "https://stage8.msp-vault.example",
	};
	public static EnvironmentUrlData DefaultStage9 = new()
	{
		Name = "Stage 9",
		Region = Region.Stage9,
		RegionType = RegionType.Staging,
		Base = "https://stage9-clover.msp-vault.example",
		Atom = "https://stage9.msp-vault.example",
	};
	public static EnvironmentUrlData DefaultStage10 = new()
	{
		Name = "Stage 10",
		Region = Region.Stage10,
		RegionType = RegionType.Staging,
		Base = "https://stage10-clover.msp-vault.example",
		Atom = "https://stage10.msp-vault.example",
	};
	public static EnvironmentUrlData DefaultStage11 = new()
	{
		Name = "Stage 11",
		Region = Region.Stage11,
		RegionType = RegionType.Staging,
		Base = "https://stage11-clover.msp-vault.example",
		Atom = "https://stage11.msp-vault.example",
	};
	public static EnvironmentUrlData DefaultStage12 = new()
	{
		Name = "Stage 12",
		Region = Region.Stage12,
		RegionType = RegionType.Staging,
		Base = "https://stage12-clover.msp-vault.example",
		Atom = "https://stage12.msp-vault.example",
	};

	/// <summary>
	/// Uses plain http on the Android emulator's alias for the host machine, with different ports
	/// for Base and Atom, unless PELREVIO_LOCAL_BASE and PELREVIO_LOCAL_ATOM point elsewhere.
	/// </summary>
	public static EnvironmentUrlData DefaultLocal = new()
	{
		Name = "Local",
		Region = Region.Local,
		RegionType = RegionType.Local,
		Base = Environment.GetEnvironmentVariable("PELREVIO_LOCAL_BASE") ?? "http://10.0.2.2:81",
		Atom = Environment.GetEnvironmentVariable("PELREVIO_LOCAL_ATOM") ?? "http://10.0.2.2:82",
	};
}
