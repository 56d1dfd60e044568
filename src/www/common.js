// writes the length of the message below the form
function smsTextChanged()
{
	document.getElementById('nbcharsSMS').innerHTML = document.getElementById('smsText').value.length + ' ' + txtCharacters;
}
