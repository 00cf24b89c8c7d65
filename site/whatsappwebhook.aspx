<%@ Page Language="C#" AutoEventWireup="true" Inherits="whatsappwebhook" %>
