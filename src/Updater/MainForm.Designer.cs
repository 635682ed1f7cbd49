namespace Updater
{
    partial class MainForm
    {
        /// <summary>
        /// Требуемая переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм Windows

        /// <summary>
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btTest1 = new System.Windows.Forms.Button();
            this.dgvComponents = new System.Windows.Forms.DataGridView();
            this.btUpdate = new System.Windows.Forms.Button();
            this.btClose = new System.Windows.Forms.Button();
            this.lbInfo = new System.Windows.Forms.Label();
            this.prgb = new System.Windows.Forms.ProgressBar();
            this.lbInfo2 = new System.Windows.Forms.Label();
            this.btWaitContinue = new System.Windows.Forms.Button();
            this.lbMainInfo = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btTest2 = new System.Windows.Forms.Button();
            this.panel2 = new System.Windows.Forms.Panel();
            this.lbTop = new System.Windows.Forms.Label();
            this.tPrgbAnimation = new System.Windows.Forms.Timer(this.components);
            this.lbAdditionalInfo = new System.Windows.Forms.Label();
            this.DName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Description = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Version = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.FileSize = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dgvComponents)).BeginInit();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // btTest1
            // 
            this.btTest1.Location = new System.Drawing.Point(3, 7);
            this.btTest1.Name = "btTest1";
            this.btTest1.Size = new System.Drawing.Size(73, 23);
            this.btTest1.TabIndex = 0;
            this.btTest1.Text = "Test";
            this.btTest1.UseVisualStyleBackColor = true;
            this.btTest1.Visible = false;
            this.btTest1.Click += new System.EventHandler(this.btTest1_Click);
            // 
            // dgvComponents
            // 
            this.dgvComponents.AllowUserToAddRows = false;
            this.dgvComponents.AllowUserToDeleteRows = false;
            this.dgvComponents.AllowUserToResizeColumns = false;
            this.dgvComponents.AllowUserToResizeRows = false;
            this.dgvComponents.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvComponents.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.DName,
            this.Description,
            this.Version,
            this.FileSize});
            this.dgvComponents.Location = new System.Drawing.Point(699, 75);
            this.dgvComponents.Name = "dgvComponents";
            this.dgvComponents.RowHeadersVisible = false;
            this.dgvComponents.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvComponents.Size = new System.Drawing.Size(461, 98);
            this.dgvComponents.TabIndex = 1;
            this.dgvComponents.Visible = false;
            // 
            // btUpdate
            // 
            this.btUpdate.Location = new System.Drawing.Point(417, 8);
            this.btUpdate.Name = "btUpdate";
            this.btUpdate.Size = new System.Drawing.Size(153, 23);
            this.btUpdate.TabIndex = 2;
            this.btUpdate.Text = "Установить обновление";
            this.btUpdate.UseVisualStyleBackColor = true;
            this.btUpdate.Click += new System.EventHandler(this.btUpdate_Click);
            // 
            // btClose
            // 
            this.btClose.Location = new System.Drawing.Point(576, 8);
            this.btClose.Name = "btClose";
            this.btClose.Size = new System.Drawing.Size(75, 23);
            this.btClose.TabIndex = 3;
            this.btClose.Text = "Закрыть";
            this.btClose.UseVisualStyleBackColor = true;
            this.btClose.Click += new System.EventHandler(this.btClose_Click);
            // 
            // lbInfo
            // 
            this.lbInfo.AutoSize = true;
            this.lbInfo.Location = new System.Drawing.Point(116, 200);
            this.lbInfo.Name = "lbInfo";
            this.lbInfo.Size = new System.Drawing.Size(25, 13);
            this.lbInfo.TabIndex = 4;
            this.lbInfo.Text = "Info";
            // 
            // prgb
            // 
            this.prgb.Location = new System.Drawing.Point(21, 150);
            this.prgb.Name = "prgb";
            this.prgb.Size = new System.Drawing.Size(615, 19);
            this.prgb.TabIndex = 5;
            // 
            // lbInfo2
            // 
            this.lbInfo2.AutoSize = true;
            this.lbInfo2.Location = new System.Drawing.Point(59, 239);
            this.lbInfo2.Name = "lbInfo2";
            this.lbInfo2.Size = new System.Drawing.Size(31, 13);
            this.lbInfo2.TabIndex = 6;
            this.lbInfo2.Text = "Info2";
            // 
            // btWaitContinue
            // 
            this.btWaitContinue.Location = new System.Drawing.Point(474, 175);
            this.btWaitContinue.Name = "btWaitContinue";
            this.btWaitContinue.Size = new System.Drawing.Size(162, 23);
            this.btWaitContinue.TabIndex = 7;
            this.btWaitContinue.Text = "Приостановить загрузку";
            this.btWaitContinue.UseVisualStyleBackColor = true;
            this.btWaitContinue.Click += new System.EventHandler(this.btWaitContinue_Click);
            // 
            // lbMainInfo
            // 
            this.lbMainInfo.AutoSize = true;
            this.lbMainInfo.Location = new System.Drawing.Point(20, 37);
            this.lbMainInfo.Name = "lbMainInfo";
            this.lbMainInfo.Size = new System.Drawing.Size(56, 13);
            this.lbMainInfo.TabIndex = 8;
            this.lbMainInfo.Text = "lbMainInfo";
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.Control;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.btTest2);
            this.panel1.Controls.Add(this.btTest1);
            this.panel1.Controls.Add(this.btUpdate);
            this.panel1.Controls.Add(this.btClose);
            this.panel1.Location = new System.Drawing.Point(-1, 271);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(669, 40);
            this.panel1.TabIndex = 9;
            // 
            // btTest2
            // 
            this.btTest2.Location = new System.Drawing.Point(82, 7);
            this.btTest2.Name = "btTest2";
            this.btTest2.Size = new System.Drawing.Size(75, 23);
            this.btTest2.TabIndex = 4;
            this.btTest2.Text = "test2";
            this.btTest2.UseVisualStyleBackColor = true;
            this.btTest2.Visible = false;
            this.btTest2.Click += new System.EventHandler(this.btTest2_Click);
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.SystemColors.Info;
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel2.Controls.Add(this.lbTop);
            this.panel2.Location = new System.Drawing.Point(-1, -1);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(669, 33);
            this.panel2.TabIndex = 10;
            // 
            // lbTop
            // 
            this.lbTop.AutoSize = true;
            this.lbTop.Location = new System.Drawing.Point(3, 7);
            this.lbTop.Name = "lbTop";
            this.lbTop.Size = new System.Drawing.Size(34, 13);
            this.lbTop.TabIndex = 0;
            this.lbTop.Text = "lbTop";
            // 
            // tPrgbAnimation
            // 
            this.tPrgbAnimation.Interval = 50;
            this.tPrgbAnimation.Tick += new System.EventHandler(this.tPrgbAnimation_Tick);
            // 
            // lbAdditionalInfo
            // 
            this.lbAdditionalInfo.AutoSize = true;
            this.lbAdditionalInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lbAdditionalInfo.Location = new System.Drawing.Point(20, 87);
            this.lbAdditionalInfo.Name = "lbAdditionalInfo";
            this.lbAdditionalInfo.Size = new System.Drawing.Size(95, 13);
            this.lbAdditionalInfo.TabIndex = 11;
            this.lbAdditionalInfo.Text = "lbAdditionalInfo";
            // 
            // DName
            // 
            this.DName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.DName.HeaderText = "Имя компонента";
            this.DName.Name = "DName";
            this.DName.ReadOnly = true;
            this.DName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // Description
            // 
            this.Description.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Description.HeaderText = "Описание компонента";
            this.Description.Name = "Description";
            this.Description.ReadOnly = true;
            this.Description.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // Version
            // 
            this.Version.HeaderText = "Версия";
            this.Version.Name = "Version";
            this.Version.ReadOnly = true;
            this.Version.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // FileSize
            // 
            this.FileSize.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.FileSize.HeaderText = "Размер(Мб)";
            this.FileSize.Name = "FileSize";
            this.FileSize.ReadOnly = true;
            this.FileSize.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(658, 306);
            this.Controls.Add(this.lbAdditionalInfo);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.lbMainInfo);
            this.Controls.Add(this.btWaitContinue);
            this.Controls.Add(this.lbInfo2);
            this.Controls.Add(this.prgb);
            this.Controls.Add(this.lbInfo);
            this.Controls.Add(this.dgvComponents);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Обновление НеоГИС";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.dgvComponents)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btTest1;
        private System.Windows.Forms.DataGridView dgvComponents;
        private System.Windows.Forms.Button btUpdate;
        private System.Windows.Forms.Button btClose;
        private System.Windows.Forms.Label lbInfo;
        private System.Windows.Forms.ProgressBar prgb;
        private System.Windows.Forms.Label lbInfo2;
        private System.Windows.Forms.Button btWaitContinue;
        private System.Windows.Forms.Label lbMainInfo;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label lbTop;
        private System.Windows.Forms.DataGridViewTextBoxColumn DName;
        private System.Windows.Forms.DataGridViewTextBoxColumn Description;
        private System.Windows.Forms.DataGridViewTextBoxColumn Version;
        private System.Windows.Forms.DataGridViewTextBoxColumn FileSize;
        private System.Windows.Forms.Timer tPrgbAnimation;
        private System.Windows.Forms.Button btTest2;
        private System.Windows.Forms.Label lbAdditionalInfo;
    }
}
