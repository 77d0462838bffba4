/*
 * Lists who an alert goes to. It has no access modifier, so it is internal.
 */
#region Using


#endregion

namespace SelraNia.EmailGateway.Logic.Tools {
    enum AlertTarget {
        Admin,
        Sender,
        Creator
    }
}
