<%@ Page Language="C#" AutoEventWireup="true" Inherits="twitterwebhook" %>
