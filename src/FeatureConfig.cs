/*
 * Plain settings holder for one feature's guest usage limit, login requirement and storage key.
 */
namespace AcademicPaperAssistant;

public class FeatureConfig
{
    public string Name { get; set; }
    public int GuestMaxCount { get; set; }
    public bool RequireLogin { get; set; }
    public string StorageKey { get; set; }
}
