namespace ProFinDatClient2
{
    partial class LoginForm
    {
        private System.Windows.Forms.Label emailLB;
        private System.Windows.Forms.TextBox emailTB;
        private System.Windows.Forms.Label passwordLB;
        private System.Windows.Forms.TextBox passwordTB;
        private System.Windows.Forms.Button loginBT;
        private System.Windows.Forms.Label messageLB;

        private void InitializeComponent()
        {
            this.emailLB = new System.Windows.Forms.Label();
            this.emailTB = new System.Windows.Forms.TextBox();
            this.passwordLB = new System.Windows.Forms.Label();
            this.passwordTB = new System.Windows.Forms.TextBox();
            this.loginBT = new System.Windows.Forms.Button();
            this.messageLB = new System.Windows.Forms.Label();
            this.SuspendLayout();
            this.emailLB.Location = new System.Drawing.Point(20, 23);
            this.emailLB.Size = new System.Drawing.Size(80, 20);
            this.emailLB.Text = "Email";
            this.emailTB.Location = new System.Drawing.Point(100, 20);
            this.emailTB.Name = "emailTB";
            this.emailTB.Size = new System.Drawing.Size(220, 20);
            this.passwordLB.Location = new System.Drawing.Point(20, 53);
            this.passwordLB.Size = new System.Drawing.Size(80, 20);
            this.passwordLB.Text = "Mật khẩu";
            this.passwordTB.Location = new System.Drawing.Point(100, 50);
            this.passwordTB.Name = "passwordTB";
            this.passwordTB.Size = new System.Drawing.Size(220, 20);
            this.passwordTB.UseSystemPasswordChar = true;
            this.loginBT.Location = new System.Drawing.Point(100, 80);
            this.loginBT.Name = "loginBT";
            this.loginBT.Size = new System.Drawing.Size(220, 28);
            this.loginBT.Text = "Đăng nhập";
            this.loginBT.Click += new System.EventHandler(this.loginBT_Click);
            this.messageLB.ForeColor = System.Drawing.Color.Red;
            this.messageLB.Location = new System.Drawing.Point(20, 115);
            this.messageLB.Name = "messageLB";
            this.messageLB.Size = new System.Drawing.Size(300, 40);
            this.AcceptButton = this.loginBT;
            this.ClientSize = new System.Drawing.Size(340, 160);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.emailLB, this.emailTB, this.passwordLB, this.passwordTB, this.loginBT, this.messageLB });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ProFinDat Client - Đăng nhập";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
