/*
 * States of the template drawer: listing templates, viewing one, or editing one.
 */
namespace GarveRa.WPF.ViewModels.Templates;

public enum TemplateDrawerMode
{
    List,
    Detail,
    Edit
}
