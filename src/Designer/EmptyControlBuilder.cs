namespace captcha.Designer
{
	using System;
	using System.Web.UI;
	using System.Collections;

	/// <summary>
	/// Serves as a parser for extracting information from the tag declaration of the server control.
	/// With the use of this Builder we can not declare inline controls like <ms:myControl runat="server"/>
	/// </summary>
	public class EmptyControlBuilder : ControlBuilder
	{
		/// <summary>
		/// Child tags are never parsed as controls. Together with the overrides below, this keeps
		/// the control tag bodiless, with no inner literal text or whitespace.
		/// </summary>
		public override Type GetChildControlType( string tagName, IDictionary attribs )
		{
			return null;
		}

		public override void AppendLiteralString( string s )
		{
			// do nothing
		}

		public override bool AllowWhitespaceLiterals()
		{
			return false;
		}

		public override bool HasBody()
		{
			return false;
		}

	}
}
