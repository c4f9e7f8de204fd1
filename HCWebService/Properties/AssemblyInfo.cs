// log4net se konfigurira iz konfiguracijske datoteke domaćina (Web.config web servisa, .config aplikacije koja učitava komponentu).
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
