/*
 * Page that reveals a hidden element once a submitted form passes validation: OnInit wires the OK
 * button's click handler, which checks the page's validators before showing dSecret.
 */
namespace captcha
{
	using System;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.Web.UI;
	using System.Drawing.Imaging;

	/// <summary>
	/// Summary description for WebForm1.
	/// </summary>
    public class WebForm1 : System.Web.UI.Page
    {
		protected captcha.CaptchaControl CaptchaControl1;
		protected System.Web.UI.WebControls.Button bOK;
		protected System.Web.UI.WebControls.ValidationSummary ValidationSummary1;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
		protected System.Web.UI.HtmlControls.HtmlInputText itName;

		protected System.Web.UI.HtmlControls.HtmlGenericControl dSecret;

		protected System.Web.UI.WebControls.Button bCancel;

		protected override void OnInit( System.EventArgs e )
		{
			// Click is wired before base.OnInit runs, so the handler is in place well before
			// postback events are raised.
			this.InitializeComponent();
			base.OnInit( e );
		}

		private void InitializeComponent()
		{
			this.bOK.Click += new System.EventHandler(this.bOK_Click);
		}

		private void bOK_Click( object sender, System.EventArgs e )
		{
			// IsValid reflects every validator on the page, so an invalid submission leaves
			// dSecret hidden.
			if( !this.IsValid ) 
				return;

			dSecret.Visible = true;
		}
	}
}
