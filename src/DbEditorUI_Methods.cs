namespace DbEditor
{
}
