/*
 * Wraps SQL Server access and mail sending for the rest of the program. Each query method opens
 * its own connection from the DBConnection connection string, binds the given SqlParameters, runs
 * one command and closes the connection when the using block ends. The scalar helpers turn a
 * missing or DBNull result into an empty string, and StringToInt turns text into an int with 0 as
 * the fallback; SendMail uses it for the port and generateEMailLog for the account id. AddColumn
 * checks INFORMATION_SCHEMA before issuing ALTER TABLE, so repeated calls add a column only when
 * it is absent.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Net;
using System.Net.Mail;

public class FunctionClass
{
    /// <summary>
    /// Read when each instance is constructed; if there is no DBConnection entry, the indexer
    /// returns null and the constructor throws.
    /// </summary>
    string ConnectionString = ConfigurationManager.ConnectionStrings["DBConnection"].ConnectionString;

    public DataTable GetData(string Query, params SqlParameter[] Parameters)
    {
        DataTable dt = new DataTable();
        using (SqlConnection con = new SqlConnection(ConnectionString))
        {
            SqlCommand cmd = new SqlCommand(Query, con);
            cmd.Parameters.AddRange(Parameters);
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            // Fill opens and closes the connection itself, which is why no Open call precedes it
            // here.
            da.Fill(dt);
        }
        return dt;
    }

    public int ExecuteCommand(string Query, params SqlParameter[] Parameters)
    {
        using (SqlConnection con = new SqlConnection(ConnectionString))
        {
            SqlCommand cmd = new SqlCommand(Query, con);
            cmd.Parameters.AddRange(Parameters);
            con.Open();
            // Returns the number of rows affected, which is -1 when the statement runs with SET
            // NOCOUNT ON.
            return cmd.ExecuteNonQuery();
        }
    }

    public int ExecuteScalar(string Query, params SqlParameter[] Parameters)
    {
        return StringToInt(ExecuteScalarString(Query, Parameters));
    }

    public string ExecuteScalarString(string Query, params SqlParameter[] Parameters)
    {
        using (SqlConnection con = new SqlConnection(ConnectionString))
        {
            SqlCommand cmd = new SqlCommand(Query, con);
            cmd.Parameters.AddRange(Parameters);
            con.Open();
            object Result = cmd.ExecuteScalar();
            // A query with no rows gives null, and a NULL column gives DBNull; both become "",
            // which StringToInt then maps to 0.
            if (Result == null || Result == DBNull.Value)
                return "";
            return Result.ToString();
        }
    }

    public int StringToInt(string Value)
    {
        int Number;
        decimal Decimal;
        // Tries an integer first, then a decimal, using the current culture: "12" gives 12, "12.5"
        // gives 12, "13.5" gives 14, and "" or "abc" gives 0.
        if (int.TryParse(Value, out Number))
            return Number;
        if (decimal.TryParse(Value, out Decimal))
            return Convert.ToInt32(Decimal);
        return 0;
    }

    public string SendMail(string ToEmail, string CC, string BCC, string FromEmail, string Subject, string Body, string SMTPServer, string UserName, string Password, string Port, bool IsSSL)
    {
        try
        {
            MailMessage Mail = new MailMessage(FromEmail, ToEmail, Subject, Body);
            Mail.IsBodyHtml = true;
            // MailAddressCollection.Add accepts a comma-separated list, so CC and BCC may each
            // carry several addresses.
            if (CC != "")
                Mail.CC.Add(CC);
            if (BCC != "")
                Mail.Bcc.Add(BCC);
            SmtpClient Smtp = new SmtpClient(SMTPServer, StringToInt(Port));
            Smtp.EnableSsl = IsSSL;
            if (UserName != "")
                Smtp.Credentials = new NetworkCredential(UserName, Password);
            Smtp.Send(Mail);
            // Success and failure both come back as text rather than as an exception; callers can
            // pass this text straight to generateEMailLog as Result.
            return "Mail Sent";
        }
        catch (Exception ex)
        {
            return "Mail Error :" + ex.Message;
        }
    }

    public void generateEMailLog(string FromEmail, string ToEmail, string Subject, string Body, string Result, string EmailType, string AccountId)
    {
        ExecuteCommand("INSERT INTO Email_Log (Log_Date,From_Email,To_Email,Email_Subject,Email_Content,Result,Email_Type,Account_Id) VALUES(GETDATE(),@From,@To,@Subject,@Body,@Result,@Type,@Account)",
            new SqlParameter("@From", FromEmail), new SqlParameter("@To", ToEmail), new SqlParameter("@Subject", Subject), new SqlParameter("@Body", Body),
            new SqlParameter("@Result", Result), new SqlParameter("@Type", EmailType), new SqlParameter("@Account", StringToInt(AccountId)));
    }

    public void AddColumn(string TableName, string ColumnName, string DataType)
    {
        // The names are wrapped in brackets with any ] doubled, so a name containing a space or a
        // bracket still forms one identifier; DataType is appended as written, for example
        // "NVARCHAR(50) NULL".
        if (GetData("SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@Table AND COLUMN_NAME=@Column", new SqlParameter("@Table", TableName), new SqlParameter("@Column", ColumnName)).Rows.Count == 0)
            ExecuteCommand("ALTER TABLE [" + TableName.Replace("]", "]]") + "] ADD [" + ColumnName.Replace("]", "]]") + "] " + DataType);
    }
}
