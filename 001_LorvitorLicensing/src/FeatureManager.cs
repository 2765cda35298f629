/*
 * Builds the list of license features to show and marks them active from a set of license options.
 * The constructor fixes the list, and ActivateFeatures changes those same LicenseFeature objects.
 * ListFeatures hands out the list itself, so callers see activation results through it.
 * TrialLicenseDaysRemaining is a separate static helper that works on LicenseData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvitor.Licensing.Attributes;
using Lorvitor.CommonStrings;

namespace Lorvitor.Licensing
{
  public class FeatureManager
  {
    private readonly List<LicenseFeature> _licenseFeatures;

    public FeatureManager(bool listResearchVariantLicense)
    {
      // The EDF feature is always listed; the research variant is listed only when asked for.
      _licenseFeatures = new List<LicenseFeature>
        {
          EdfFileFormat
        };

      if (listResearchVariantLicense)
      {
        _licenseFeatures.Add(ResearchVariant);
      }
    }

    /// <summary>
    /// Returns -1 when there is no trial date or it has passed, otherwise the remaining days
    /// rounded. For example, 2.6 days left gives 3 and 0.3 days gives 0.
    /// </summary>
    public static int TrialLicenseDaysRemaining(LicenseData licenseData)
    {
      if (licenseData.TrialExpiration == null ||
          licenseData.TrialExpiration.Value < DateTime.Now)
      {
        return -1;
      }

      return (int) Math.Round((licenseData.TrialExpiration.Value - DateTime.Now).TotalDays, 0);
    }

    /// <summary>
    /// Each read builds a new instance, so activating an instance returned here does not touch the
    /// managed list.
    /// </summary>
    public static LicenseFeature EdfFileFormat => new LicenseFeature(
      LicenseOption.FileFormatEdf,
      Strings.LicenseOptionEdfFileFormatLicenseLabel,
      Strings.LicenseOptionEdfFileFormatLicenseDescription);

    public static LicenseFeature ResearchVariant => new LicenseFeature(
      LicenseOption.ResearchVariant,
      Strings.LicenseOptionResearchVariant,
      Strings.LicenseOptionResearchVariantDescription);

    public List<LicenseFeature> ListFeatures()
    {
      return _licenseFeatures;
    }

    /// <summary>
    /// Only activated options count. Id 1 activates every listed feature and Id 2 every one except
    /// the EDF feature. Any other Id activates the listed feature whose LicenseOption value equals
    /// it, if there is one.
    /// </summary>
    public void ActivateFeatures(Options options)
    {
      var activatedOptions = options.Where(option => option.Activated).ToArray();

      for (var i = 0; i < activatedOptions.Length; ++i)
      {
        var activatedOption = activatedOptions[i];

        if (activatedOption.Id == 1)
        {
          foreach (var feature in _licenseFeatures)
          {
            Activate(feature, activatedOption.Expires);
          }
        }
        else if (activatedOption.Id == 2)
        {
          foreach (var feature in _licenseFeatures.Where(ft => ft.Option != LicenseOption.FileFormatEdf))
          {
            Activate(feature, activatedOption.Expires);
          }
        }
        else
        {
          var targetFeature = _licenseFeatures.FirstOrDefault(ft => (int) ft.Option == activatedOption.Id);

          if (targetFeature != null)
          {
            Activate(targetFeature, activatedOption.Expires);
          }
        }
      }
    }

    /// <summary>
    /// An option that has already expired is ignored. A null expiry activates without changing an
    /// existing ExpirationDate, and a later expiry replaces an earlier one. For example, matching
    /// options expiring in 10 and 30 days leave the 30-day date.
    /// </summary>
    private static void Activate(LicenseFeature feature, DateTime? expires)
    {
      if (expires != null && expires.Value < DateTime.Now)
        return;

      feature.IsActivated = true;

      if (expires == null)
        return;

      if (feature.ExpirationDate == null ||
          (feature.ExpirationDate.Value < expires))
        feature.ExpirationDate = expires;
    }
  }

  public class LicenseFeature
  {
    public LicenseFeature(LicenseOption option, string label, string description)
    {
      Option = option;
      Label = label;
      Description = description;
    }

    public LicenseOption Option { get; private set; }

    public string Label { get; private set; }

    public string Description { get; private set; }

    public bool IsActivated { get; set; }

    public DateTime? ExpirationDate { get; set; }

    public override string ToString()
    {
      // Shows "Never" when no expiration date is set, otherwise the date in the current culture's
      // short format.
      return $"{Label} - {(IsActivated ? "Active" : "Inactive")} - Expires {(ExpirationDate == null ? "Never" : ExpirationDate.Value.ToShortDateString())}";
    }
  }
}
