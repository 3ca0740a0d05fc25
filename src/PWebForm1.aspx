<%@ Page Language="C#" AutoEventWireup="false" Inherits="captcha.WebForm1" %>
<%@ Register TagPrefix="cc" Namespace="captcha" Assembly="captcha" %>
<!DOCTYPE html>
<html>
<head>
	<meta charset="utf-8">
	<title>CAPTCHA</title>
</head>
<body>
	<form id="Form1" method="post" runat="server">
		<p>
			<label for="itName">Meno:</label>
			<input id="itName" type="text" runat="server">
			<asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="itName"
				ErrorMessage="Zadaj meno." Text="*" />
		</p>
		<cc:CaptchaControl ID="CaptchaControl1" runat="server" ErrorMessage="Zadaný kód nesúhlasí s obrázkom." />
		<p>
			<asp:Button ID="bOK" runat="server" Text="OK" />
			<asp:Button ID="bCancel" runat="server" Text="Zrušiť" CausesValidation="false" />
		</p>
		<asp:ValidationSummary ID="ValidationSummary1" runat="server" />
		<div id="dSecret" runat="server" visible="false" enableviewstate="false">Kód je správny. Tajomstvo: si človek.</div>
	</form>
</body>
</html>
