namespace NpgsqlTeszt1
{
    partial class FormMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.buttonBeolvasas = new System.Windows.Forms.Button();
            this.textBoxEredmeny = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // buttonBeolvasas
            // 
            this.buttonBeolvasas.Location = new System.Drawing.Point(32, 16);
            this.buttonBeolvasas.Name = "buttonBeolvasas";
            this.buttonBeolvasas.Size = new System.Drawing.Size(144, 23);
            this.buttonBeolvasas.TabIndex = 0;
            this.buttonBeolvasas.Text = "Adatok beolvasása";
            this.buttonBeolvasas.UseVisualStyleBackColor = true;
            this.buttonBeolvasas.Click += new System.EventHandler(this.buttonBeolvasas_Click);
            // 
            // textBoxEredmeny
            // 
            this.textBoxEredmeny.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.textBoxEredmeny.Location = new System.Drawing.Point(20, 56);
            this.textBoxEredmeny.Multiline = true;
            this.textBoxEredmeny.Name = "textBoxEredmeny";
            this.textBoxEredmeny.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxEredmeny.Size = new System.Drawing.Size(768, 424);
            this.textBoxEredmeny.TabIndex = 1;
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(910, 576);
            this.Controls.Add(this.textBoxEredmeny);
            this.Controls.Add(this.buttonBeolvasas);
            this.Name = "FormMain";
            this.Text = "Postgresql teszt";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button buttonBeolvasas;
        private System.Windows.Forms.TextBox textBoxEredmeny;
    }
}
