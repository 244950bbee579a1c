/*
 * Drawing styles for an icon: regular outline or filled.
 */
namespace HipaaTranslator.App.UI.Icons;

public enum AppIconVariant
{
    Regular,
    Filled,
}
