namespace UniExpCommon
{
    partial class ConnectTransceiver
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConnectTransceiver));
            this.label1 = new System.Windows.Forms.Label();
            this.textBox_TransIP = new System.Windows.Forms.TextBox();
            this.btn_Try = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // textBox_TransIP
            // 
            resources.ApplyResources(this.textBox_TransIP, "textBox_TransIP");
            this.textBox_TransIP.Name = "textBox_TransIP";
            this.textBox_TransIP.TextChanged += new System.EventHandler(this.textBox_TransIP_TextChanged);
            // 
            // btn_Try
            // 
            resources.ApplyResources(this.btn_Try, "btn_Try");
            this.btn_Try.Name = "btn_Try";
            this.btn_Try.UseVisualStyleBackColor = true;
            this.btn_Try.Click += new System.EventHandler(this.btn_Try_Click);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // ConnectTransceiver
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btn_Try);
            this.Controls.Add(this.textBox_TransIP);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Name = "ConnectTransceiver";
            this.Load += new System.EventHandler(this.ConnectTransceiver_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBox_TransIP;
        private System.Windows.Forms.Button btn_Try;
        private System.Windows.Forms.Label label2;
    }
}
