namespace alvitia.nfc.Card
{
}
